using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FishNet;
using FishNet.Component.Animating;
using FishNet.Component.Transforming;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace Streplay;

/// <summary>
/// Records the networked objects, sounds and view of a map scene, one round per file.
/// Each round, rejoin or part is its own file. Kills, deaths and the marker key add markers.
/// </summary>
internal sealed class Recorder : MonoBehaviour
{
    private static readonly string[] AlwaysSkip = { "MainMenu", "MovedObjectsHolder", "EmptyScene", "VictoryScene" };
    // PlayerSetup's private camera array (SampleView reads the viewmodel camera)
    private static readonly FieldInfo F_SetupCameras = AccessTools.Field(typeof(PlayerSetup), "cameras");
    // rich-text tags, stripped from kill-feed lines
    private static readonly Regex Tags = new(@"<[^>]*>");
    // live indicator and red dot
    private static readonly Color RecRed = new(0.86f, 0.28f, 0.22f);
    public static Recorder Instance;

    private BinaryWriter _w;
    private bool _newMatch = true;          // set when the client starts or a match ends; forces a new session id
    private ReplayMeta _meta;
    private string _scene;
    private float _startTime;
    private float _nextSample;
    private float _nextFlush;
    private string _sessionId;
    private int _roundIndex;
    private int _prevLoads = -1;            // scene-load count when the last file closed
    private string _prevScene;
    private string _prevSession;
    private int _prevTake;
    private int _prevPart;
    private int _sceneLoads;
    private bool _clientWasStarted;
    private readonly Dictionary<string, float> _lastMarker = new();
    private KillMark _lastKill;             // the kill just marked, for 'flag last kill'
    private string _toastTitle;
    private string _toastSub;
    private float _toastSeconds = 2.2f;
    private ViewState _lastView;            // what the last ViewState frame held
    private bool _hasView;          // written at least once this round
    private bool _hudFailed;        // the HUD source is unreadable; stop trying after one error
    internal static bool TestDropArms;      // one-shot: make the next arms grab fail, to test grabbing again
    private bool _failureLogged;              // first write failure this run is an error; the rest are warnings
    private string _failedScene;             // where the last attempt failed; not retried until it changes or ages out
    private float _retryAt;                  // earliest time to retry the same scene, in case the disk has since cleared
    private bool _torn;                      // the last write failed; the end record is not appended
    private int _take = -1;                 // ScoreManager round index, to end the file when a new take starts
    private float _toastAt = -10f;
    private ToastIcon _toastIcon;
    private readonly Dictionary<AudioSource, TrackedSource> _sources = new();
    private readonly List<TrackedSource> _sourceChanges = new();
    internal static bool TestFailSample;     // one-shot: make the next sample's write fail, to test failure recovery
    private int _lastSourceId;
    private readonly Dictionary<int, Tracked> _tracked = new();
    private readonly List<int> _gone = new();
    // sample scratch, reused every sample
    private readonly List<Tracked> _visual = new();
    private readonly HudCapture _hud = new();
    private int _killFrame = -1;
    private bool _diskPaused;
    private float _nextDiskCheck;
    private static bool _lowNoticeShown;    // one log line per session

    public bool IsRecording => _w != null;
    public float CurrentTime => Time.unscaledTime - _startTime;

    /// <summary>Path of the .json for the round now recording, or null when not recording. The live-record view uses this.</summary>
    internal string CurrentMetaPath => IsRecording ? _meta?.MetaPath : null;

    private void Awake()
    {
        Instance = this;
        SceneManager.sceneLoaded += (_, _) => _sceneLoads++;
        // OnGUI draws without GUILayout, so the layout pass is skipped.
        useGUILayout = false;
    }

    private void Update()
    {
        var fnClient = InstanceFinder.ClientManager;
        bool clientStarted = fnClient != null && fnClient.Started;

        // Match boundary: client start edge = rejoined lobby; scene entered victory/menu = match over.
        if (clientStarted && !_clientWasStarted) _newMatch = true;
        _clientWasStarted = clientStarted;
        string scene = SceneManager.GetActiveScene().name;
        // Reaching the victory scene or the main menu forces the next recorded round into a new
        // session.
        if (scene == "VictoryScene" || scene == "MainMenu") _newMatch = true;

        bool wantRecording = Plugin.RecordEnabled.Value && clientStarted && !ReplayPlayer.Active && IsMapScene(scene);

        // Low-disk guard: check free space every few seconds while recording; never start a new round while paused for space.
        if (wantRecording && Time.unscaledTime >= _nextDiskCheck)
        {
            _nextDiskCheck = Time.unscaledTime + 5f;
            CheckDisk();
        }
        // While paused for space, wantRecording is false, so any current file stops and no new
        // round begins until CheckDisk clears the pause.
        wantRecording &= !_diskPaused;

        // Stop runs before the take check and Begin, so a scene change closes the old file and
        // opens the new one in the same frame.
        if (IsRecording && (!wantRecording || scene != _scene))
            Stop();

        // Round change within the same scene: a new take ends this file.
        int take = CurrentTake;
        // A rising take index ends the file only after 3s of recording, so a take change seen
        // right after Begin only updates _take instead of closing a file that would be dropped as
        // empty.
        if (IsRecording && take > _take && _take >= 0 && CurrentTime > 3f)
        {
            Plugin.Log.LogInfo($"Take {take + 1} started");
            Stop();
        }
        else if (IsRecording && take != _take) _take = take;

        // Leaving the failed scene clears the block, so a different scene is tried at once while
        // the same scene waits for _retryAt.
        if (scene != _failedScene) _failedScene = null;
        // A scene that failed is retried only while still in it and past the cooldown.
        if (!IsRecording && wantRecording && (_failedScene == null || Time.unscaledTime >= _retryAt))
            Begin(scene);

        if (Plugin.RecordToggleKey.Value.IsDown() && !ReplayPlayer.Active && !ReplayBrowser.Capturing) ToggleRecording();

        if (Plugin.MarkerKey.Value.IsDown() && !ReplayPlayer.Active && !ReplayBrowser.Capturing) MarkerKey(scene);
    }

    /// <summary>The marker key: flag a just-made kill, add a marker while recording, or say why nothing happened.</summary>
    private void MarkerKey(string scene)
    {
        if (FlagRecentKill()) return;
        if (IsRecording) AddMarker("Marker", false);
        else if (!Plugin.RecordEnabled.Value && IsMapScene(scene))
            ShowToast("Recording is off", $"{Plugin.RecordToggleKey.Value} to turn it on", icon: ToastIcon.Rec);
    }

    /// <summary>The marker key's routing (flag within the grace window, add a marker while recording, or the off-state toast), exposed for the self-test.</summary>
    internal void TestMarkerKey() => MarkerKey(SceneManager.GetActiveScene().name);

    /// <summary>ScoreManager's TakeIndex, the round counter, or -1 without a ScoreManager.</summary>
    private static int CurrentTake => ScoreManager.Instance != null ? ScoreManager.Instance.TakeIndex : -1;

    /// <summary>A one-line summary of what the recorder is currently tracking, for the self-test.</summary>
    internal string TestTrackedSummary() =>
        $"tracked={_tracked.Count} players={_tracked.Values.Count(t => t.IsPlayer)} bones={_tracked.Values.Sum(t => t.Bones?.Length ?? 0)} " +
        $"arms={_tracked.Values.Sum(t => t.Vm.Length)} children={_tracked.Values.Sum(t => t.Children.Length)} animators={_tracked.Values.Sum(t => t.Anims.Length)}";

    /// <summary>One-shot test hook: true once after TestDropArms is set, making that arms grab fail.</summary>
    private static bool TestNoArmsOnce()
    {
        if (!TestDropArms) return false;
        TestDropArms = false;
        return true;
    }

    /// <summary>Called when the local player dies: adds an automatic death marker.</summary>
    internal void OnLocalDeath()
    {
        if (IsRecording && Plugin.AutoMarkDeaths.Value) AddMarker("Died", true);
    }

    /// <summary>Remembers the local kill, so the marker key can flag it and the kill feed can name the victim.</summary>
    internal void OnLocalKill()
    {
        // Only one kill is counted per frame.
        if (!IsRecording || Time.frameCount == _killFrame) return;
        _killFrame = Time.frameCount;
        // Take the time first: when no auto marker is added (off or coalesced), the kept marker still has the kill's time.
        float when = CurrentTime;
        // AddMarker returns null when auto kill markers are off or coalesced into a kill marker
        // less than 0.15s earlier.
        var marker = Plugin.AutoMarkKills.Value ? AddMarker("Kill", true) : null;
        // With no marker written, a marker that exists only in memory stands in, so flagging can
        // still add it to the metadata later.
        _lastKill = new KillMark { Meta = _meta, Marker = marker ?? new ReplayMeta.MetaMarker { T = when, Label = "Kill", Auto = true }, At = Time.unscaledTime };
    }

    /// <summary>Within the grace window after a kill, the marker key flags that kill instead of adding a new marker.
    /// The kill may belong to the previous round's file. Returns false when there is no recent kill to flag.</summary>
    private bool FlagRecentKill()
    {
        var k = _lastKill;
        // Only the first marker-key press within MarkerKillGrace seconds flags a kill; after that
        // the key adds ordinary markers again.
        if (k == null || k.Flagged || k.Meta == null || Time.unscaledTime - k.At > Plugin.MarkerKillGrace.Value) return false;
        k.Flagged = true;
        k.Marker.Auto = false;
        // "Kill" or "Kill: Name" becomes "Flagged kill" or "Flagged kill: Name"; other labels stay
        // unchanged.
        k.Marker.Label = k.Marker.Label.StartsWith("Kill", StringComparison.Ordinal)
            ? "Flagged " + char.ToLowerInvariant(k.Marker.Label[0]) + k.Marker.Label.Substring(1)
            : k.Marker.Label;
        // A kill kept only in memory is inserted now, and the list is sorted by time so markers
        // stay in order.
        if (!k.Meta.Markers.Contains(k.Marker))
        {
            k.Meta.Markers.Add(k.Marker);
            k.Meta.Markers.Sort((x, y) => x.T.CompareTo(y.T));
        }
        try { k.Meta.Save(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Marker metadata save failed: {e.Message}"); }
        Plugin.Log.LogInfo($"Flagged the kill at {k.Marker.T:0.00}s in {k.Meta.ReplayFile}");
        // The kill's metadata may belong to the previous round's file; comparing it with _meta
        // picks the toast text.
        ShowToast("Kill marked", k.Meta == _meta ? "your last kill" : "your last kill, previous round");
        return true;
    }

    private void LateUpdate()
    {
        if (!IsRecording) return;

        // scene object positions are final here; PlayerInfo names and states update in Update
        float t = Time.unscaledTime;
        if (t < _nextSample) return;
        // Rates below 1 are clamped to 1, so the period is never longer than 1s and never divides
        // by zero.
        float period = 1f / Mathf.Max(1f, Plugin.SampleRate.Value);
        // Sample times advance by one period from the last due time to keep the rate steady; if
        // more than a period was missed, the schedule restarts from now instead of bursting to
        // catch up. At 30 Hz the period is about 0.033s: due at 1.000, sampled at 1.010, next due
        // 1.033; sampled late at 1.100, next due 1.133.
        _nextSample = (t - _nextSample > period) ? t + period : _nextSample + period;
        try
        {
            Sample();
        }
        catch (Exception e)
        {
            // Marking the stream torn before Stop stops the end record from being appended after
            // bytes that may have been partly written.
            _torn = true;
            ReportFailure("Recording stopped", e);
            Stop();
            // A scene with no usable source (or a transient fault, like a full disk): stop recording it and back off before retrying.
            _failedScene = _scene;
            // Begin's retry check reads this: the same scene is retried after 30s.
            _retryAt = Time.unscaledTime + 30f;
        }
    }

    /// <summary>Tells the player a write failed; logs the full error the first time and only the message after.</summary>
    private void ReportFailure(string what, Exception e)
    {
        ShowToast(what, Reason(e), ToastIcon.Rec, 6f);
        if (!_failureLogged)
        {
            _failureLogged = true;
            Plugin.Log.LogError($"{what}: {e}");
        }
        else Plugin.Log.LogWarning($"{what}: {e.Message}");
    }

    /// <summary>A toast line that names the likely cause, for errors the player can act on.</summary>
    private static string Reason(Exception e)
    {
        const int ERROR_HANDLE_DISK_FULL = 39;
        const int ERROR_DISK_FULL = 112;
        // The low 16 bits of the HResult hold the Win32 error code. 0x80070070 gives 112, disk
        // full; 5 is access denied.
        int code = e.HResult & 0xFFFF;
        if (e is IOException && (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL))
            return "The disk is full: free some space or lower the storage limit";
        if (e is UnauthorizedAccessException || code == 5) return "Can't write to the replay folder";
        if (e is DirectoryNotFoundException) return "The replay folder is gone";
        return "Something went wrong; the log has the details";
    }

    /// <summary>While recording, checks the drive holding the replay folder. Below 2 GB it asks retention to free space and
    /// pauses when that can't; it resumes at 2.5 GB, and says once when space drops below 5 GB.</summary>
    private void CheckDisk()
    {
        // 5L << 29 is 2684354560, or 2.5 GB.
        const long PauseBelow = Disk.Floor;   // 2 GB
        const long ResumeAbove = 5L << 29;  // 2.5 GB
        const long WarnBelow = Disk.Low;    // 5 GB
        string folder = Plugin.ReplayFolder.Value;
        long free = Disk.Free(folder);
        // A negative free-space value means it could not be measured; any pause is cleared so
        // recording goes on.
        if (free < 0)
        {
            _diskPaused = false;
            return; // can't measure it: carry on
        }

        if (free < PauseBelow)
        {
            // Retention starts only when it is idle and before a pause, so a low check every 5s
            // does not pile up runs.
            if (!Retention.Running && !_diskPaused) Retention.EnforceAsync(CurrentMetaPath);
            // The pause takes effect only when retention reports it is stuck; until then recording
            // goes on below the limit.
            if (Retention.Stuck && !_diskPaused)
            {
                _diskPaused = true;
                Plugin.Log.LogWarning($"Recording paused: {Disk.Gb(free)} free on {Disk.Drive(folder)}");
                Stop();
                ShowToast("Recording paused", "Only " + Disk.Gb(free) + " free on " + Disk.Drive(folder) + "  ·  it carries on once there's space", ToastIcon.Rec, 6f);
            }
            return;
        }
        // Resuming needs 2.5 GB, more than the 2 GB pause limit, so free space moving around 2 GB
        // does not switch the pause on and off each check.
        Retention.Stuck = false; // enough room to record now, whatever's still sitting there

        if (_diskPaused && free >= ResumeAbove)
        {
            _diskPaused = false;
            Plugin.Log.LogInfo($"Recording resumed: {Disk.Gb(free)} free on {Disk.Drive(folder)}");
            ShowToast("Recording resumed", Disk.Gb(free) + " free on " + Disk.Drive(folder), ToastIcon.Rec, 3f);
            return;
        }

        // This notice is shown once per process, because the flag is static.
        if (!_lowNoticeShown && free < WarnBelow)
        {
            _lowNoticeShown = true;
            Plugin.Log.LogInfo($"Low disk space: {Disk.Gb(free)} free on {Disk.Drive(folder)}");
            ShowToast("Low disk space", Disk.Gb(free) + " free on " + Disk.Drive(folder) + "  ·  old rounds go early to keep " + Disk.Gb(PauseBelow) + " free", ToastIcon.Rec, 6f);
        }
    }

    private void OnApplicationQuit() => Stop();

    /// <summary>True for game map scenes; false for menus, lobbies, victory and the configured non-map scenes.</summary>
    internal static bool IsMapScene(string scene)
    {
        if (string.IsNullOrEmpty(scene)) return false;
        if (AlwaysSkip.Contains(scene)) return false;
        return !Plugin.NonMapScenes.Value.Split(',').Any(s => s.Trim() == scene);
    }

    private void Begin(string scene)
    {
        string path = null;
        // Each new file starts untorn, so Stop appends its end record unless a later write fails.
        _torn = false;                      // a fresh writer and header: nothing here is torn
        _lastMarker.Clear();
        if (_newMatch || _sessionId == null)
        {
            _newMatch = false;
            // The session id is the first 8 hex digits of a fresh GUID.
            _sessionId = Guid.NewGuid().ToString("N")[..8];
            _roundIndex = 0;
        }
        try
        {
            Directory.CreateDirectory(Plugin.ReplayFolder.Value);
            DateTime nowUtc = DateTime.UtcNow;
            string stamp = nowUtc.ToLocalTime().ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + "_" + Sanitize(scene);
            path = Path.Combine(Plugin.ReplayFolder.Value, stamp + ".strp");
            int n = 2;
            // Both the replay and its .json are checked, so a leftover metadata file is never
            // overwritten. Suffixes start at _2: stamp.strp, then stamp_2.strp, stamp_3.strp.
            while (File.Exists(path) || File.Exists(path + ".json")) { path = Path.Combine(Plugin.ReplayFolder.Value, $"{stamp}_{n}.strp"); n++; }
            // The stamp is taken again from the chosen path, so the log names the suffixed file.
            stamp = Path.GetFileNameWithoutExtension(path);

            var header = new ReplayHeader
            {
                GameVersion = Application.version,
                PluginVersion = "1.1.2",
                Scene = scene,
                StartUtcTicks = nowUtc.Ticks,
                SessionId = _sessionId ?? "",
                RoundIndex = _roundIndex++,
                SampleRate = Plugin.SampleRate.Value,
            };
            _w = ReplayIO.OpenWrite(path, header);
            _meta = new ReplayMeta
            {
                MetaPath = path + ".json",
                ReplayFile = Path.GetFileName(path),
                Scene = scene,
                StartUtc = nowUtc,
                SessionId = header.SessionId,
                RoundIndex = header.RoundIndex,
                GameVersion = header.GameVersion,
                Take = CurrentTake >= 0 ? CurrentTake + 1 : 0,
                SampleRate = header.SampleRate,
            };
            // A file is a later part of the same run only when no scene load happened since the
            // last file closed and scene, session and take all match; Take 0 (no ScoreManager)
            // never chains. For example, with the previous file at part 1 of take 3, a restart in
            // that take becomes part 2.
            bool sameRun = _prevLoads == _sceneLoads && _prevScene == scene && _prevSession == _sessionId && _prevTake == _meta.Take && _meta.Take > 0;
            // Math.Max keeps parts counting from 2 even when the stored part is 0.
            _meta.Part = sameRun ? Math.Max(1, _prevPart) + 1 : 1;
            // Write the meta right away so a crash leaves .strp + .strp.json (never an orphan replay).
            _meta.Save();

            _scene = scene;
            _take = CurrentTake;
            _startTime = Time.unscaledTime;
            _nextSample = _startTime;
            _tracked.Clear();
            _sources.Clear();
            _lastSourceId = 0;
            _hasView = false;
            _hud.Reset();
            _hudFailed = false;
            Plugin.Log.LogInfo("Recording " + stamp);
        }
        catch (Exception e)
        {
            ReportFailure("Couldn't start recording", e);
            // Never leave a bare .strp without metadata: drop the writer (meta already written, or nothing to orphan) and give up on this scene for a while.
            try { _w?.Dispose(); } catch { }
            _w = null;
            // Only a replay file with no .json is deleted; once its metadata was saved, the pair
            // is kept.
            try { if (path != null && File.Exists(path) && !File.Exists(path + ".json")) File.Delete(path); } catch { }
            _failedScene = scene;
            _retryAt = Time.unscaledTime + 30f;
        }
    }

    private void Stop()
    {
        if (_w == null) return;
        // _w is cleared before writing, so IsRecording is already false and a failure below cannot
        // close the same writer twice.
        var w = _w;
        _w = null;
        float dur = Time.unscaledTime - _startTime;
        try
        {
            if (!_torn) // after a failed write the stream may be torn; no end record then
            {
                // The end record is tag 0xFF followed by the float duration.
                w.Write(Rec.End);
                w.Write(dur);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Error closing replay: {e.Message}"); }
        finally
        {
            try { w.Dispose(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Error closing replay file: {e.Message}"); }
            _torn = false;
        }
        // Drop short empty takes: under 3s, no markers and no kill to flag; otherwise keep the file.
        if (dur < 3f && _meta.Markers.Count == 0 && _lastKill?.Meta != _meta)
        {
            try { File.Delete(_meta.ReplayPath); File.Delete(_meta.MetaPath); } catch { }
            _tracked.Clear();
            return;
        }
        try
        {
            _meta.Duration = dur;
            _meta.Finished = true;
            _meta.Save();
        }
        catch (Exception e) { Plugin.Log.LogError($"Error saving replay metadata: {e.Message}"); }
        Plugin.Log.LogInfo($"Saved replay {_meta.ReplayFile} ({dur:0.0}s, {_meta.Markers.Count} markers)");
        _prevScene = _meta.Scene;
        _prevSession = _meta.SessionId;
        _prevTake = _meta.Take;
        _prevPart = _meta.Part;
        // The scene-load count is saved with the rest of the identity, so a later Begin can tell a
        // new scene load from a restart in place.
        _prevLoads = _sceneLoads;
        _tracked.Clear();
        // Retention runs with the just-closed metadata path passed in.
        Retention.EnforceAsync(_meta.MetaPath);
    }

    /// <summary>Inserts a marker; auto markers coalesce within ~1s so a spree becomes one mark.</summary>
    public ReplayMeta.MetaMarker AddMarker(string label, bool auto)
    {
        if (!IsRecording) return null;
        float t = CurrentTime;
        // Auto markers on the same label coalesce within ~1s; kills only within 0.15s.
        if (auto && _lastMarker.TryGetValue(label, out float prev) && t - prev < (label == "Kill" ? 0.15f : 1f)) return null;
        if (auto) _lastMarker[label] = t;
        // Marker record: tag 0x05, time, label, auto flag.
        _w.Write(Rec.Marker);
        _w.Write(t);
        _w.Write(label);
        _w.Write(auto);
        var marker = new ReplayMeta.MetaMarker { T = t, Label = label, Auto = auto };
        _meta.Markers.Add(marker);
        try { _meta.Save(); } catch (Exception e) { Plugin.Log.LogWarning($"Marker metadata save failed: {e.Message}"); }
        if (!auto) ShowToast("Marked", "this moment");
        return marker;
    }

    /// <summary>Switches recording on or off and keeps the setting.</summary>
    internal void ToggleRecording()
    {
        bool on = !Plugin.RecordEnabled.Value;
        Plugin.RecordEnabled.Value = on;
        string key = Plugin.RecordToggleKey.Value.ToString();
        ShowToast(on ? "Recording on" : "Recording off", on ? key + " to turn it off" : key + " to turn it back on", icon: ToastIcon.Rec);
    }

    /// <summary>The toast's corner mark: a flag for markers, or the red record dot for recording notices.</summary>
    private enum ToastIcon { Flag, Rec }

    private void ShowToast(string title, string sub, ToastIcon icon = ToastIcon.Flag, float seconds = 2.2f)
    {
        _toastSeconds = seconds;
        _toastIcon = icon;
        _toastTitle = title;
        _toastSub = sub;
        _toastAt = Time.unscaledTime;
    }

    /// <summary>One sample: spawns and despawns, each visual object's state, audio source changes, the view and the HUD.</summary>
    private void Sample()
    {
        if (TestFailSample)
        {
            TestFailSample = false;
            // 0x80070070 carries Win32 code 112, so Reason reports the disk as full.
            throw new IOException("test: disk full", unchecked((int)0x80070070));
        }
        var objs = InstanceFinder.ClientManager.Objects.Spawned;
        foreach (var kv in objs)
        {
            var nob = kv.Value;
            if (nob == null || nob.ParentNetworkObject != null) continue;
            if (!_tracked.TryGetValue(nob.ObjectId, out var tr)) { Track(nob); continue; }
            // A player first seen before it was ours has no arms recorded: once it is ours, end it and track it again.
            if (tr.IsPlayer && tr.Vm.Length == 0 && nob.IsOwner && tr.Pickup != null && tr.Pickup.fpArms != null)
            {
                Plugin.Log.LogDebug($"Local player {nob.ObjectId} became ours after it was first seen: recording its arms from here");
                _tracked.Remove(nob.ObjectId);
                _w.Write(Rec.Despawn);
                _w.Write(CurrentTime);
                _w.Write(nob.ObjectId);
                Track(nob);
                // Its audio sources were bound to the old record; write them again for the new one.
                foreach (var ts in _sources.Values)
                    if (ts.Src != null && TopLevel(ts.Src.GetComponentInParent<NetworkObject>()) == nob)
                        WriteAudioSrc(ts, nob);
            }
        }
        // A tracked object is gone when it is no longer spawned, or its id now holds another instance.
        _gone.Clear();
        foreach (var kv in _tracked)
            if (kv.Value.Nob == null || !objs.TryGetValue(kv.Key, out var cur) || cur != kv.Value.Nob) _gone.Add(kv.Key);
        float t = CurrentTime;
        foreach (int id in _gone)
        {
            _tracked.Remove(id);
            _w.Write(Rec.Despawn);
            _w.Write(t);
            _w.Write(id);
        }
        // Each player's identity is written once it appears, its cosmetics when they change.
        _visual.Clear();
        foreach (var tr in _tracked.Values)
        {
            if (tr.IsPlayer && !tr.PlayerInfoWritten) TryWritePlayerInfo(tr);
            if (tr.IsPlayer) WriteCosmeticsIfChanged(tr);
            // Objects without renderers get no state.
            if (tr.Visual) _visual.Add(tr);
        }
        _w.Write(Rec.Frame);
        _w.Write(t);
        // The viewer's camera, or a default view when there is none.
        var cam = ViewCamera();
        if (cam != null) { ReplayIO.Write(_w, cam.transform.position); ReplayIO.Write(_w, cam.transform.rotation); _w.Write(cam.fieldOfView); }
        else { ReplayIO.Write(_w, Vector3.zero); ReplayIO.Write(_w, Quaternion.identity); _w.Write(60f); }
        // The count is capped at 65535 to fit the ushort field, and only that many states follow.
        int vc = Math.Min(_visual.Count, ushort.MaxValue);
        _w.Write((ushort)vc);
        for (int i = 0; i < vc; i++) WriteState(_visual[i]);
        SampleAudioSources();
        SampleView();
        // Optional overlay capture must never be able to stop the replay recorder itself.
        if (!_hudFailed)
        {
            try
            {
                var local = _visual.FirstOrDefault(v => v.IsPlayer && v.Nob.IsOwner);
                _hud.Sample(_w, local?.Nob);
            }
            catch (Exception e) { _hudFailed = true; Plugin.Log.LogError($"HUD capture disabled for this round: {e}"); }
        }
        // Flush every 2 s so a crash loses little.
        if (Time.unscaledTime >= _nextFlush) { _nextFlush = Time.unscaledTime + 2f; _w.Flush(); }
    }

    /// <summary>The local player's viewpoint: FPC camera, main camera, or any live non-texture render camera.</summary>
    private static Camera ViewCamera()
    {
        var fpc = Settings.Instance != null ? Settings.Instance.localPlayer : null;
        if (fpc != null && fpc.playerCamera != null && fpc.playerCamera.isActiveAndEnabled) return fpc.playerCamera;
        var main = Camera.main;
        if (main != null && main.isActiveAndEnabled) return main;
        Camera best = null;
        foreach (var c in Camera.allCameras)
            if (c.targetTexture == null && (best == null || c.depth > best.depth)) best = c;
        return best;
    }

    /// <summary>First sighting of a top network object: collects its transforms and animators and, for a player, its arms
    /// and bones, then writes its spawn record.</summary>
    private Tracked Track(NetworkObject nob)
    {
        var tr = new Tracked { Nob = nob, Id = nob.ObjectId };
        var root = nob.transform;
        // Children are NetworkTransforms under this object, excluding the root itself and any
        // under a nested object whose top object is another one.
        tr.Children = nob.GetComponentsInChildren<NetworkTransform>(true)
            .Where(nt => nt.transform != root && TopLevel(nt.GetComponentInParent<NetworkObject>()) == nob)
            .Select(nt => nt.transform).Distinct().ToArray();
        tr.Anims = nob.GetComponentsInChildren<Animator>(true)
            .Where(a => TopLevel(a.GetComponentInParent<NetworkObject>()) == nob)
            .Take(byte.MaxValue).ToArray();
        tr.AnimControllers = new RuntimeAnimatorController[tr.Anims.Length];
        tr.AnimParams = new AnimatorControllerParameter[tr.Anims.Length][];
        // Visual flag is static per prefab; caching avoids re-scanning renderers every sample.
        tr.Visual = nob.GetComponentsInChildren<Renderer>(true).Length > 0 && !PuppetFactory.IsSessionObject(nob.gameObject);
        tr.Fpc = nob.GetComponent<FirstPersonController>();
        tr.IsPlayer = tr.Fpc != null;
        if (tr.IsPlayer)
        {
            tr.Health = nob.GetComponent<PlayerHealth>();
            tr.Pickup = nob.GetComponent<PlayerPickup>();
            tr.Values = nob.GetComponent<PlayerValues>();
            tr.Setup = nob.GetComponent<PlayerSetup>();
            var arms = tr.Pickup != null ? tr.Pickup.fpArms : null;
            // Only the local player's first-person arms are recorded.
            if (nob.IsOwner && arms != null && !TestNoArmsOnce())
                tr.Vm = arms.GetComponentsInChildren<Transform>(true).Take(byte.MaxValue).ToArray();
            var gfx = tr.Health != null ? tr.Health.graphics : null;
            if (gfx != null)
            {
                // The body's skinned-mesh bones, outside the arms, each once.
                var seen = new HashSet<Transform>();
                tr.Bones = gfx.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .SelectMany(smr => smr.bones ?? Array.Empty<Transform>())
                    .Where(b => b != null && (arms == null || !b.IsChildOf(arms)) && seen.Add(b))
                    .Take(1024).ToArray();
                // A bone whose parent isn't a recorded bone is a root, and also carries its position.
                tr.BoneIsRoot = tr.Bones.Select(b => b.parent == null || !seen.Contains(b.parent)).ToArray();
            }
        }
        _tracked[nob.ObjectId] = tr;
        _w.Write(Rec.ObjectInfo);
        _w.Write(CurrentTime);
        _w.Write(nob.ObjectId);
        _w.Write(nob.IsSceneObject);
        _w.Write(Net.SceneId(nob));
        _w.Write(nob.PrefabId);
        _w.Write(nob.SpawnableCollectionId);
        _w.Write(nob.gameObject.name ?? "");
        _w.Write(tr.IsPlayer);
        // Spawn record tag 0x01. The lists are written in the same order that WriteState samples
        // them later.
        _w.Write((ushort)tr.Children.Length);
        foreach (var ch in tr.Children) _w.Write(RelPath(root, ch));
        _w.Write((ushort)tr.Anims.Length);
        foreach (var an in tr.Anims) _w.Write(RelPath(root, an.transform));
        _w.Write((ushort)tr.Vm.Length);
        foreach (var v in tr.Vm) _w.Write(RelPath(root, v));
        _w.Write((ushort)tr.Bones.Length);
        for (int i = 0; i < tr.Bones.Length; i++) { _w.Write(RelPath(root, tr.Bones[i])); _w.Write(tr.BoneIsRoot[i]); }
        return tr;
    }

    /// <summary>Writes the owner's identity the first time it is available (playerClient is null at spawn and fills in later)
    /// and adds the player to the metadata.</summary>
    private void TryWritePlayerInfo(Tracked tr)
    {
        var client = tr.Values != null ? tr.Values.playerClient : null;
        // The info is tried again every sample until playerClient exists; PlayerInfoWritten then
        // stops further writes.
        if (client == null) return;
        tr.PlayerInfoWritten = true;
        int mat = tr.Setup != null ? tr.Setup.mat : 0; // the player's material choice
        _w.Write(Rec.PlayerInfo);
        _w.Write(tr.Id);
        _w.Write(client.PlayerId);
        _w.Write(client.PlayerSteamID);
        _w.Write(client.PlayerName ?? "");
        _w.Write(tr.Nob.IsOwner);
        _w.Write(mat);
        // Fill in the meta from these players so a live round is importable before it finishes.
        var mp = _meta.Players.FirstOrDefault(p => p.PlayerId == client.PlayerId);
        // A player already listed may only now be known as the local one.
        if (mp != null && tr.Nob.IsOwner && !mp.IsLocal)
        {
            mp.IsLocal = true;
            try { _meta.Save(); } catch { }
        }
        if (mp == null)
        {
            _meta.Players.Add(new ReplayMeta.MetaPlayer { Name = client.PlayerName ?? "", PlayerId = client.PlayerId, SteamId = client.PlayerSteamID, IsLocal = tr.Nob.IsOwner });
            try { _meta.Save(); } catch { }
        }
    }

    /// <summary>One object's entry in a sample record: pose, children, animators, then the player part.</summary>
    private void WriteState(Tracked tr)
    {
        var nob = tr.Nob;
        var w = _w;
        var t = nob.transform;
        w.Write(tr.Id);
        w.Write(nob.gameObject.activeInHierarchy);
        ReplayIO.Write(w, t.position);
        ReplayIO.Write(w, t.rotation);
        ReplayIO.Write(w, t.lossyScale);

        // The child count written is capped at 255, and the loop writes the same number of
        // entries.
        w.Write((byte)Math.Min(tr.Children.Length, byte.MaxValue));
        for (int ci = 0; ci < tr.Children.Length && ci < byte.MaxValue; ci++)
        {
            var c = tr.Children[ci];
            if (c != null) { ReplayIO.Write(w, c.localPosition); ReplayIO.Write(w, c.localRotation); }
            else { ReplayIO.Write(w, Vector3.zero); ReplayIO.Write(w, Quaternion.identity); }
        }

        w.Write((byte)tr.Anims.Length);
        for (int i = 0; i < tr.Anims.Length; i++) WriteAnimator(tr, i);

        w.Write(tr.IsPlayer);
        if (tr.IsPlayer)
        {
            w.Write(tr.Health != null && tr.Health.graphics != null && tr.Health.graphics.activeSelf);
            var camT = tr.Fpc.playerCamera != null ? tr.Fpc.playerCamera.transform : t;
            ReplayIO.Write(w, camT.position);
            ReplayIO.Write(w, camT.rotation);
            w.Write(HeldId(tr.Pickup != null ? tr.Pickup.objInHand : null));
            w.Write(HeldId(tr.Pickup != null ? tr.Pickup.objInLeftHand : null));
            w.Write((byte)tr.Vm.Length);
            if (tr.Vm.Length > 0)
            {
                // The first arms transform is written in world space and the rest as local
                // offsets; missing ones are written as identity.
                w.Write(tr.Vm[0] != null && tr.Vm[0].gameObject.activeInHierarchy);
                for (int i = 0; i < tr.Vm.Length; i++)
                {
                    var v = tr.Vm[i];
                    if (v == null) { ReplayIO.Write(w, Vector3.zero); ReplayIO.Write(w, Quaternion.identity); }
                    else if (i == 0) { ReplayIO.Write(w, v.position); ReplayIO.Write(w, v.rotation); }
                    else { ReplayIO.Write(w, v.localPosition); ReplayIO.Write(w, v.localRotation); }
                }
            }
            // Each bone's local rotation, packed; root bones also get their local position.
            w.Write((ushort)tr.Bones.Length);
            for (int i = 0; i < tr.Bones.Length; i++)
            {
                var b = tr.Bones[i];
                ReplayIO.WriteQuatPacked(w, b != null ? b.localRotation : Quaternion.identity);
                // Only root bones carry a position, matching the BoneIsRoot flags in the spawn
                // record.
                if (tr.BoneIsRoot[i]) ReplayIO.Write(w, b != null ? b.localPosition : Vector3.zero);
            }
        }
    }

    /// <summary>Writes one animator's state immediately: validity, layers, then parameters. Called from WriteState for each animator.</summary>
    private void WriteAnimator(Tracked tr, int i)
    {
        var w = _w;
        var a = tr.Anims[i];
        bool valid = a != null && a.isActiveAndEnabled && a.runtimeAnimatorController != null && a.isInitialized;
        w.Write(valid);
        // An invalid animator still writes zero layers and zero parameters, so the entry stays the
        // same shape.
        if (!valid) { w.Write((byte)0); w.Write((byte)0); return; }

        // Per layer: state hash, normalized time and weight (layer 0 always 1).
        var n = Math.Min(a.layerCount, byte.MaxValue);
        w.Write((byte)n);
        for (int li = 0; li < n; li++)
        {
            var st = a.GetCurrentAnimatorStateInfo(li);
            w.Write(st.fullPathHash);
            w.Write(st.normalizedTime);
            // Layer 0 is written with weight 1 whatever its reported weight.
            w.Write(li == 0 ? 1f : a.GetLayerWeight(li));
        }
        // Animator.parameters allocates on each read; cache it per controller.
        if (tr.AnimControllers[i] != a.runtimeAnimatorController) { tr.AnimControllers[i] = a.runtimeAnimatorController; tr.AnimParams[i] = a.parameters; }
        var ps = tr.AnimParams[i];
        int np = Math.Min(ps.Length, byte.MaxValue);
        w.Write((byte)np);
        for (int pi = 0; pi < np; pi++)
        {
            var p = ps[pi];
            switch (p.type)
            {
                case AnimatorControllerParameterType.Float: w.Write(a.GetFloat(p.nameHash)); break;
                // Int and bool parameters are written as floats; triggers and other types as 0.
                case AnimatorControllerParameterType.Int: w.Write((float)a.GetInteger(p.nameHash)); break;
                case AnimatorControllerParameterType.Bool: w.Write(a.GetBool(p.nameHash) ? 1f : 0f); break;
                default: w.Write(0f); break;
            }
        }
    }

    private static int HeldId(GameObject go)
    {
        if (go == null) return -1;
        var nob = go.GetComponentInParent<NetworkObject>();
        return nob != null ? TopLevel(nob).ObjectId : -1;
    }

    /// <summary>Writes a player's cosmetics record (tag 13) when material, cigarette or hat change.</summary>
    private void WriteCosmeticsIfChanged(Tracked tr)
    {
        if (tr.Setup == null) return;
        var key = (tr.Setup.mat, tr.Setup.cig, tr.Setup.hat);
        // The record is written on the first sample and again whenever material, cigarette or hat
        // changes.
        if (tr.CosmeticsWritten && key.mat == tr.Cosmetics.mat && key.cig == tr.Cosmetics.cig && key.hat == tr.Cosmetics.hat) return;
        tr.Cosmetics = key;
        tr.CosmeticsWritten = true;
        var w = _w;
        w.Write(Rec.Cosmetics);
        w.Write(tr.Id);
        w.Write(key.mat);
        w.Write(key.cig);
        w.Write(key.hat != null ? CloneName(key.hat.name) : "");
    }

    /// <summary>Strips Unity's "(Clone)" suffix.</summary>
    internal static string CloneName(string n)
    {
        const string Suffix = "(Clone)";
        // "Hat(Clone)" becomes "Hat"; null becomes "".
        return n != null && n.EndsWith(Suffix, StringComparison.Ordinal) ? n[..^Suffix.Length].TrimEnd() : n ?? "";
    }

    /// <summary>Writes the local player's lens distortion, saturation and viewmodel FOV when they change.</summary>
    private void SampleView()
    {
        var local = _visual.FirstOrDefault(v => v.IsPlayer && v.Nob.IsOwner);
        if (local == null) return;
        var view = new ViewState();
        try
        {
            var fpc = local.Fpc;
            if (fpc.lensDistortion != null) view.Lens = fpc.lensDistortion.intensity.value;
            if (fpc.colorGrading != null) view.Saturation = fpc.colorGrading.saturation.value;
        }
        catch { /* post-process settings unavailable: the values stay 0 */ }
        var cams = F_SetupCameras?.GetValue(local.Setup) as Camera[];
        // The viewmodel camera's FOV.
        if (cams != null && cams.Length > 1 && cams[1] != null) view.VmFov = cams[1].fieldOfView;
        // A view record is written on the first sample of a round and afterwards only when a value
        // changes.
        if (_hasView && view.SameAs(in _lastView)) return;
        _hasView = true;
        _lastView = view;
        _w.Write(Rec.View);
        _w.Write(view.Lens);
        _w.Write(view.Saturation);
        _w.Write(view.VmFov);
    }

    private void WriteAudioSrc(TrackedSource ts, NetworkObject top)
    {
        // Ids count up from 1 and reset in Begin; a new id always forces a fresh state write.
        ts.Id = ++_lastSourceId;
        ts.HasLast = false;
        _w.Write(Rec.AudioSrc);
        _w.Write(ts.Id);
        _w.Write(top.ObjectId);
        _w.Write(RelPath(top.transform, ts.Src.transform));
        _w.Write(SourceIndex(ts.Src));
    }

    /// <summary>Logs one Unity AudioSource.Play/OneShot call. Play on a networked source makes it a tracked source whose state
    /// changes are sampled; every other call is written as a sound event.</summary>
    public void OnSound(AudioSource src, AudioClip clip, float volumeScale, bool fromPlay, bool inRpc)
    {
        if (!IsRecording) return;
        // Skip clips on the ignore list.
        if (Plugin.ContainsAny(clip.name, Plugin.IgnoredSoundClips.Value)) return;
        var top = TopLevel(src.GetComponentInParent<NetworkObject>());
        // A networked source is written with its path under its top object;
        // a scene-object source keeps its scene path.
        bool networked = top != null && top.IsSpawned && top.ObjectId >= 0;
        // Make sure the object is tracked before anything refers to it.
        if (networked) EnsureTracked(top);
        if (fromPlay && networked)
        {
            // Play makes this a tracked source by instance; its plays are counted.
            if (!_sources.TryGetValue(src, out var ts)) { ts = new TrackedSource { Src = src }; _sources[src] = ts; WriteAudioSrc(ts, top); }
            ts.PlayCount++;
            return;
        }
        var ev = new SoundEvent
        {
            T = CurrentTime, Clip = clip.name, VolumeScale = volumeScale,
            SourceVolume = src.volume, Pitch = src.pitch, SpatialBlend = src.spatialBlend,
            MinDistance = src.minDistance, MaxDistance = src.maxDistance,
            Rolloff = (byte)src.rolloffMode, Pos = src.transform.position,
            SourceIndex = SourceIndex(src),
        };
        if (inRpc) ev.Flags |= SoundFlags.InRpc;
        if (fromPlay) ev.Flags |= SoundFlags.FromPlay;
        if (networked) ev.Path = RelPath(top.transform, src.transform);
        else
        {
            ev.Path = ScenePath(src.transform);
            // Flag bits: 1 = inside an RPC, 2 = from Play, 4 = DontDestroyOnLoad scene, 8 =
            // another scene.
            ev.Flags |= src.gameObject.scene.name == "DontDestroyOnLoad" ? SoundFlags.Ddol : SoundFlags.ScenePath;
        }
        _w.Write(Rec.Sound);
        ReplayIO.WriteSound(_w, ev, networked ? top.ObjectId : -1);
    }

    private static byte SourceIndex(AudioSource src) =>
        (byte)Mathf.Clamp(Array.IndexOf(src.GetComponents<AudioSource>(), src), 0, 255);

    private void SampleAudioSources()
    {
        if (_sources.Count == 0) return;
        // A destroyed source reads as an empty, stopped state.
        _sourceChanges.Clear();
        foreach (var ts in _sources.Values)
        {
            var s = ts.Src;
            AudioSrcState st;
            if (s == null)
            {
                st = new AudioSrcState { Clip = "" };
            }
            else
            {
                st = new AudioSrcState
                {
                    Playing = s.isPlaying, Loop = s.loop,
                    Clip = s.clip != null ? s.clip.name : "", Volume = s.volume, Pitch = s.pitch,
                    PlayCount = ts.PlayCount,
                };
            }
            if (!ts.HasLast || !st.SameAs(ts.Last))
            {
                // Changes from one stopped state to another are not written.
                if (!ts.HasLast || st.Playing || ts.Last.Playing)
                {
                    ts.Last = st;
                    ts.HasLast = true;
                    _sourceChanges.Add(ts);
                }
            }
        }
        if (_sourceChanges.Count == 0) return;
        _w.Write(Rec.AudioFrame);
        _w.Write((ushort)Math.Min(_sourceChanges.Count, ushort.MaxValue));
        foreach (var ts in _sourceChanges.Take(ushort.MaxValue))
        {
            _w.Write(ts.Id);
            _w.Write(ts.Last.Playing);
            _w.Write(ts.Last.Loop);
            _w.Write(ts.Last.Clip ?? "");
            _w.Write(ts.Last.Volume);
            _w.Write(ts.Last.Pitch);
            _w.Write(ts.Last.PlayCount);
        }
    }

    /// <summary>Logs one RPC call on a networked behaviour: its top object, path, type, method and arguments.</summary>
    public void OnRpc(NetworkBehaviour inst, string method, object[] args)
    {
        if (!IsRecording || inst == null) return;
        var top = TopLevel(inst.NetworkObject);
        if (top == null) return;
        EnsureTracked(top);
        // Arguments go to a separate buffer first, so WriteArg can write spawn records for
        // referenced objects before the RPC record itself.
        var argStream = new MemoryStream(64);
        var argWriter = new BinaryWriter(argStream);
        int count = args == null ? 0 : Math.Min(args.Length, byte.MaxValue);
        for (int i = 0; i < count; i++) WriteArg(argWriter, args[i]);
        argWriter.Flush();
        _w.Write(Rec.Event);
        _w.Write(CurrentTime);
        _w.Write(top.ObjectId);
        _w.Write(RelPath(top.transform, inst.transform));
        _w.Write(inst.GetType().FullName ?? "");
        _w.Write(method);
        _w.Write((byte)count);
        // GetBuffer can be longer than the data, so only Length bytes are copied.
        _w.Write(argStream.GetBuffer(), 0, (int)argStream.Length);
        AutoMarkers(inst, top, method, args);
    }

    /// <summary>Markers from RPCs: a kill-feed line shortly after a local kill names the victim; the local player exploding marks a death.</summary>
    private void AutoMarkers(NetworkBehaviour inst, NetworkObject nob, string method, object[] args)
    {
        // Only a chat line within 2s of a kill in this file whose label is still plain "Kill"
        // names the victim; later lines leave it alone.
        if (method == "RpcSendChatLineToAllObservers" && _lastKill != null && _lastKill.Meta == _meta
            && Time.unscaledTime - _lastKill.At < 2f && _lastKill.Marker.Label == "Kill" && args != null && args.Length > 0
            && args[0] is string line)
        {
            string victim = KillFeedVictim(line, ClientInstance.Instance != null ? ClientInstance.Instance.PlayerId : -1);
            if (victim != null)
            {
                _lastKill.Marker.Label = "Kill: " + victim;
                try { _meta.Save(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Marker metadata save failed: {e.Message}"); }
            }
            return;
        }
        if (method == "ExplodeForAll" && inst is PlayerHealth && nob.IsOwner) OnLocalDeath();
    }

    /// <summary>The victim's name from a kill-feed line "X was ... by Y" in which the local player is the killer, or null.</summary>
    private static string KillFeedVictim(string line, int localId)
    {
        var who = Highlights.Who.Matches(line);
        // The line must hold exactly two ids, the second being the local player and the first
        // someone else, so self-kills and others' kills are skipped.
        if (localId < 0 || who.Count != 2 || who[1].Groups[1].Value != localId.ToString(CultureInfo.InvariantCulture)
            || who[0].Groups[1].Value == who[1].Groups[1].Value) return null;
        string named;
        try { named = ClientInstance.ReplaceAllPlayerNameTags(line); }
        catch { named = line; }
        string plain = Tags.Replace(named, "").Trim();
        // A name tag left unresolved means the victim name is unknown.
        if (plain.Contains("{PLAYER_NAME}")) return null;
        int was = plain.IndexOf(" was ", StringComparison.Ordinal);
        if (was <= 0 || plain.IndexOf(" by ", was, StringComparison.Ordinal) <= 0) return null;
        return plain.Substring(0, was).Trim();
    }

    private static string PlayerName(Component c)
    {
        var values = c != null ? c.GetComponent<PlayerValues>() : null;
        var client = values != null ? values.playerClient : null;
        return client != null ? client.PlayerName : null;
    }

    /// <summary>The outermost network object: nested ones are recorded under their top object.</summary>
    internal static NetworkObject TopLevel(NetworkObject nob)
    {
        while (nob != null && nob.ParentNetworkObject != null) nob = nob.ParentNetworkObject;
        return nob;
    }

    /// <summary>Tracks a spawned top object that isn't tracked yet.</summary>
    private void EnsureTracked(NetworkObject top)
    {
        if (top != null && top.ObjectId >= 0 && !_tracked.ContainsKey(top.ObjectId) && top.IsSpawned)
            Track(top);
    }

    /// <summary>One RPC argument: a type tag, then its value; objects are written as refs.</summary>
    private void WriteArg(BinaryWriter w, object a)
    {
        switch (a)
        {
            case null: w.Write(ArgTag.Null); break;
            case bool b: w.Write(ArgTag.Bool); w.Write(b); break;
            case int i: w.Write(ArgTag.Int); w.Write(i); break;
            case float f: w.Write(ArgTag.Float); w.Write(f); break;
            case string s: w.Write(ArgTag.String); w.Write(s); break;
            case Vector3 v: w.Write(ArgTag.Vec3); ReplayIO.Write(w, v); break;
            case Quaternion q: w.Write(ArgTag.Quat); ReplayIO.Write(w, q); break;
            case long l: w.Write(ArgTag.Long); w.Write(l); break;
            case double d: w.Write(ArgTag.Double); w.Write(d); break;
            case uint u: w.Write(ArgTag.UInt); w.Write(u); break;
            case byte by: w.Write(ArgTag.Byte); w.Write(by); break;
            case short sh: w.Write(ArgTag.Short); w.Write(sh); break;
            case ushort us: w.Write(ArgTag.UShort); w.Write(us); break;
            case ulong ul: w.Write(ArgTag.ULong); w.Write(ul); break;
            case Color c: w.Write(ArgTag.Color); w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); break;
            case Vector2 v2: w.Write(ArgTag.Vec2); w.Write(v2.x); w.Write(v2.y); break;
            // Enums use the int tag 2, so they read back as plain ints.
            case Enum e: w.Write(ArgTag.Int); w.Write(Convert.ToInt32(e)); break;
            case GameObject go: WriteObjRef(w, go); break;
            case Component comp: WriteObjRef(w, comp != null ? comp.gameObject : null); break;
            default: w.Write(ArgTag.Null); break;
        }
    }

    /// <summary>An object ref: 0 = null, 7 = networked (top object id + path under it), 8 = scene object (full path).</summary>
    private void WriteObjRef(BinaryWriter w, GameObject go)
    {
        if (go == null) { w.Write(ArgTag.Null); return; }
        var top = TopLevel(go.GetComponentInParent<NetworkObject>());
        if (top != null && top.IsSpawned)
        {
            EnsureTracked(top);
            w.Write(ArgTag.ObjRef);
            w.Write(top.ObjectId);
            w.Write(RelPath(top.transform, go.transform));
            return;
        }
        w.Write(ArgTag.SceneRef);
        w.Write(ScenePath(go.transform));
    }

    // Path under a networked top object, or transform names up to the scene root for scene objects. Both are
    // independent of any runtime instance id, so both survive re-creation of the object.
    internal static string RelPath(Transform root, Transform t)
    {
        // An empty path stands for the root itself or a null transform.
        if (t == root || t == null) return "";
        var parts = new List<string>();
        for (var cur = t; cur != null && cur != root; cur = cur.parent) parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    internal static string ScenePath(Transform t)
    {
        var parts = new List<string>();
        for (var cur = t; cur != null; cur = cur.parent) parts.Add(cur.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static string Sanitize(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    private void OnGUI()
    {
        if (ReplayPlayer.Active || Event.current.type != EventType.Repaint) return;
        bool rec = IsRecording && Plugin.ShowRecIndicator.Value;
        float age = Time.unscaledTime - _toastAt;
        // Nothing is drawn when there is no indicator and no live toast.
        if (!rec && age > _toastSeconds) return;
        Ui.Begin();
        if (rec) DrawRecTag();
        if (age <= _toastSeconds) DrawMarkToast(age);
        Ui.End();
    }

    /// <summary>A blinking red dot and REC in the corner.</summary>
    private void DrawRecTag()
    {
        var r = new Rect(Ui.W - 84f, 12f, 72f, 24f);
        Ui.Slant(r, Ui.WithA(Ui.Bg, 0.8f), Ui.SlantTan);
        float blink = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f);
        Ui.Circle(new Vector2(r.x + 19f, r.center.y), 4f, Ui.WithA(RecRed, 0.55f + 0.45f * blink));
        Ui.Text(new Rect(r.x + 30f, r.y, r.width - 30f, r.height), "REC", 12, Ui.Mint, true, TextAnchor.MiddleLeft);
    }

    /// <summary>The marker/toggle confirmation: a centered slanted card that fades in and up.</summary>
    private void DrawMarkToast(float age)
    {
        // Fades in over 0.125s and out over the last 0.25s; rise slides the card up 8px during the
        // fade-in.
        float a = Mathf.Clamp01(age * 8f) * Mathf.Clamp01((_toastSeconds - age) * 4f);
        float rise = (1f - Mathf.Clamp01(age * 8f)) * 8f;
        string title = _toastTitle.ToUpperInvariant();
        float w = Mathf.Max(Ui.Measure(title, 16, true), Ui.Measure(_toastSub, 12, false)) + 76f;
        var r = new Rect(Ui.W / 2f - w / 2f, 64f - rise, w, 46f);
        var prevColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, a);
        Ui.Slant(r, Ui.Bg, Ui.SlantTan);
        Ui.Slant(new Rect(r.x + 10f, r.y + 9f, 7f, r.height - 18f), Ui.Accent, Ui.SlantTan); // accent sliver, the title-bar/toggle language
        if (_toastIcon == ToastIcon.Rec)
        {
            bool on = Plugin.RecordEnabled.Value;
            Ui.Circle(new Vector2(r.x + 35f, r.center.y), 6f, Ui.WithA(on ? RecRed : Ui.Faint, a));
        }
        else GUI.DrawTexture(new Rect(r.x + 26f, r.y + 14f, 18f, 18f), Ui.IconFlag, ScaleMode.ScaleToFit, true, 0f, Ui.WithA(Ui.Accent, a), 0, 0);
        Ui.Text(new Rect(r.x + 52f, r.y + 5f, w - 56f, 22f), title, 16, Ui.Bright, true, TextAnchor.MiddleLeft);
        Ui.Text(new Rect(r.x + 52f, r.y + 24f, w - 56f, 16f), _toastSub, 12, Ui.Dim, false, TextAnchor.MiddleLeft);
        GUI.color = prevColor;
    }

    private sealed class KillMark
    {
        public ReplayMeta Meta;
        public ReplayMeta.MetaMarker Marker;
        public float At;
        public bool Flagged;
    }

    private sealed class Tracked
    {
        public NetworkObject Nob;
        public int Id;
        public bool Visual;                  // has renderers and is not a session object: gets a state each sample
        public Transform[] Children = Array.Empty<Transform>();
        public Animator[] Anims = Array.Empty<Animator>();
        public RuntimeAnimatorController[] AnimControllers;
        public AnimatorControllerParameter[][] AnimParams;
        public bool IsPlayer;
        public bool PlayerInfoWritten;   // ClientInstance may be null at spawn; retried until present
        public FirstPersonController Fpc;
        public PlayerHealth Health;      // HP / corpse detection / the graphics model
        public PlayerPickup Pickup;      // held items and arms
        public PlayerValues Values;      // playerClient (identity)
        public PlayerSetup Setup;        // cosmetics and viewmodel camera
        public bool CosmeticsWritten;
        public Transform[] Vm = Array.Empty<Transform>();
        public Transform[] Bones = Array.Empty<Transform>();
        public bool[] BoneIsRoot = Array.Empty<bool>();
        public (int mat, int cig, GameObject hat) Cosmetics = (-1, -1, null);
    }

    /// <summary>An AudioSource started with Play on a networked object; its state is written when it changes.</summary>
    private sealed class TrackedSource
    {
        public int Id;
        public AudioSource Src;
        public int PlayCount;       // Play() calls seen so far
        public AudioSrcState Last;  // last written state, for change detection
        public bool HasLast;
    }
}
