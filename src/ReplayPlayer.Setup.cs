/*
 * Sets up and tears down replay playback. Opening a replay reads the recording, loads its map
 * while hiding every UI canvas and neutralising the map's objects, then places the camera and
 * builds one puppet per recorded object that appears in any frame. It also builds viewmodel camera
 * copies, binds audio and seeks to the start point. Exit reverses this: it tears down the replay
 * state, re-enables the hidden canvases and reloads the main menu. While the menu comes back, a
 * time-limited flag keeps the game's own menus suppressed. Between those steps the code picks a
 * fixed camera angle around the nearby players and watches for a lobby being joined behind the
 * replay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Object;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Streplay
{
    /// <summary>Plays a recorded match back in its map. The recorded objects are recreated as
    /// puppets and driven from the recording while the game's own UI stays hidden.</summary>
    internal sealed partial class ReplayPlayer : MonoBehaviour
    {
        /// <summary>
        /// Picks `_staticPos`/`_staticLook` for a fixed shot of the window t0..t1. If a local kill
        /// falls inside the window, the window shrinks to 1 s before through 1.2 s after that kill,
        /// clipped to the original bounds. For example, t0=10, t1=20 and a kill at 12 give 11..13.2
        /// with the reference moment at 11.85. Only the first matching entry of `_localKills` is
        /// used.
        /// </summary>
        private void PlanStatic(float t0, float t1)
        {
            List<Vector3> cloud = new List<Vector3>();
            float kill = -1f;
            foreach (var (t, _) in _localKills)
                if (t >= t0 && t <= t1) { kill = t; break; }
            // Mathf.Max/Min keep the narrowed window inside the caller's range, so it never grows
            // past t0 or t1.
            if (kill >= 0f) { t0 = Mathf.Max(t0, kill - 1.0f); t1 = Mathf.Min(t1, kill + 1.2f); }
            float mid = kill >= 0f ? kill - 0.15f : (t0 + t1) * 0.5f;
            Frame f0 = _data.Frames[FrameAt(mid)];

            // players worth framing: those within 30 m of the camera at that moment
            var near = new HashSet<int>();
            // 900 is 30 squared, so this compares squared distances without a square root. Only
            // players near the recorded camera at the reference moment are framed.
            foreach (ObjState s in f0.Objects)
                if (s != null && s.Active && s.HasPlayer && (s.PovPos - f0.CamPos).sqrMagnitude < 900f)
                    near.Add(s.Obj);
            // Samples every 0.25 s. The extra 0.001 keeps t1 itself from being lost to float
            // accumulation. Each framed player adds a point 0.2 m above and one 1.7 m below its
            // eye position, so the bounding box covers their height.
            for (float t = t0; t <= t1 + 0.001f; t += 0.25f)
                foreach (ObjState s in _data.Frames[FrameAt(Mathf.Clamp(t, 0f, _data.Duration))].Objects)
                    if (s != null && s.Active && s.HasPlayer && near.Contains(s.Obj))
                    { cloud.Add(s.PovPos + Vector3.up * 0.2f); cloud.Add(s.PovPos - Vector3.up * 1.7f); }

            // Bodies are taken at the reference frame only, 0.5 m below the eye. They are used for
            // line-of-sight scoring and for the fight direction.
            List<Vector3> bodies = new List<Vector3>();
            foreach (ObjState s in f0.Objects)
                if (s != null && s.Active && s.HasPlayer && near.Contains(s.Obj))
                    bodies.Add(s.PovPos - Vector3.up * 0.5f);
            // With nobody near, the recorded camera position stands in for a player. This keeps
            // `cloud[0]` valid below.
            if (cloud.Count == 0) { Vector3 z = f0.CamPos; cloud.Add(z); cloud.Add(z - Vector3.up * 1.7f); bodies.Add(z - Vector3.up * 0.5f); }

            // This is an axis-aligned bounding box of every cloud point. Its centre is what the
            // camera looks at.
            Vector3 lo = cloud[0], hi = cloud[0];
            foreach (var p in cloud) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            Vector3 centre = (lo + hi) * 0.5f;

            // direction of the fight: a line through the players we frame
            Vector3 side = Vector3.right; float spread = 0f;
            // Finds the pair of bodies farthest apart on the ground plane and takes their
            // direction as the fight line. With fewer than two bodies, or all bodies in one spot,
            // `side` stays `Vector3.right`.
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                {
                    Vector3 d = bodies[j] - bodies[i]; d.y = 0;
                    if (d.magnitude > spread) { spread = d.magnitude; side = d.normalized; }
                }

            // Tangent of half the vertical FOV, shrunk by 0.82 to leave a margin, with width
            // assumed 16:9. For a 60° FOV: tan 30° = 0.577, times 0.82 = 0.473 vertically and
            // 0.842 horizontally.
            float halfV = Mathf.Tan(_staticFov * 0.5f * Mathf.Deg2Rad) * 0.82f;
            float halfH = halfV * 16f / 9f;
            float best = float.MinValue;
            // This is the fallback when every candidate below is blocked.
            _staticPos = centre + new Vector3(0, 4f, -6f);
            _staticLook = centre;
            // Tries 72 candidates: 3 pitches times 24 bearings, 15° apart.
            foreach (float pitch in new[] { 14f, 24f, 36f })
                for (int bearing = 0; bearing < 24; bearing++)
                {
                    Quaternion rot = Quaternion.Euler(pitch, bearing * 15f, 0f);
                    Vector3 look = rot * Vector3.forward;
                    float fit = 0f;
                    Quaternion inv = Quaternion.Inverse(rot);
                    foreach (var p in cloud)
                    {
                        // Moves each point into camera space around the centre. A point fits
                        // horizontally when `|x| <= halfH * (dist + z)`, so the minimum distance
                        // is `|x|/halfH - z`. For v=(2,0,1) and halfH=0.842 that is 1.375 m. `fit`
                        // ends as the largest such distance over all points.
                        Vector3 v = inv * (p - centre);
                        fit = Mathf.Max(fit, Mathf.Abs(v.x) / halfH - v.z, Mathf.Abs(v.y) / halfV - v.z);
                    }
                    // The camera is never placed closer than 3.5 m to the centre.
                    float dist = Mathf.Max(3.5f, fit);
                    Vector3 cam = centre - look * dist;
                    // A candidate is discarded when the line from the centre to the camera
                    // position hits non-player geometry.
                    if (!Clear(centre, cam)) continue;
                    int seen = bodies.Count(c => Clear(cam, c));
                    Vector3 off = new Vector3(look.x, 0f, look.z).normalized;
                    // `across` is 1 when looking perpendicular to the fight line and 0 when
                    // looking along it.
                    float across = 1f - Mathf.Abs(Vector3.Dot(off, side));
                    // Each visible body is worth 10 and a side-on view up to 4. Each metre of
                    // distance costs 0.55, and each degree away from 24° pitch costs 0.04. For
                    // example, 2 seen, across 1, 6 m away at pitch 14 gives 20 + 4 - 3.3 - 0.4 =
                    // 20.3.
                    float score = seen * 10f + across * 4f - dist * 0.55f - Mathf.Abs(pitch - 24f) * 0.04f;
                    // The comparison is strict, so on a tie the earlier candidate (lower pitch,
                    // lower bearing) is kept.
                    if (score > best) { best = score; _staticPos = cam; _staticLook = centre; }
                }
            Plugin.Log.LogDebug($"[angle] static: {bodies.Count} players, camera {Vector3.Distance(_staticPos, centre):0.0} m from them");
        }

        /// <summary>
        /// Reports whether the segment a→b is free of non-player colliders. Trigger colliders are
        /// ignored. Endpoints under 1 cm apart count as clear. Hits are written into the shared
        /// `_hits` buffer.
        /// </summary>
        private bool Clear(Vector3 a, Vector3 b)
        {
            Vector3 d = b - a; float m = d.magnitude;
            if (m < 0.01f) return true;
            int n = Physics.RaycastNonAlloc(a, d / m, _hits, m, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_hits[i].collider != null && !IsPlayerCollider(_hits[i].collider)) return false;
            return true;
        }

        // ------------------------------------------------------------------ state

        /// <summary>True while a replay is on screen.</summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Reads the `Speeds` table at `_speedIndex`, which OpenRoutine sets to 4 on every open.
        /// </summary>
        private float Speed => Speeds[_speedIndex];

        /// <summary>True while the vanilla pause menu and game-over screen must stay closed.</summary>
        public static bool SuspendGame => Active || (_returningToMenu && Time.unscaledTime - _returningSince < 30f);

        /// <summary>
        /// `First` throws if the angle has no entry in `Angles`. `Item3` is the file name returned.
        /// </summary>
        private string AngleFile(Angle a) => Angles.First(x => x.Item1 == a).Item3;
        /// <summary>
        /// `ViewOnly` shares the file of `FirstPerson`.
        /// </summary>
        internal static string AngleFileOf(Angle a) => Angles.First(x => x.Item1 == (a == Angle.ViewOnly ? Angle.FirstPerson : a)).Item3;

        // ------------------------------------------------------------------ lifecycle

        private void Awake()
        {
            // The lambda below only handles transitions. Loading any other scene clears
            // `_returningToMenu` only when no replay is active, so the flag set by Exit survives
            // the replay's own map load.
            Instance = this;
            // Watch only the transition back to the menu. Closing the browser while still
            // inside a map must leave that map's state untouched.
            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (scene.name != "MainMenu") { if (!Active) _returningToMenu = false; return; }
                _returningToMenu = false;
                // The lobby is left after the menu loads, and only when GuardLobby flagged it.
                if (_leaveLobbyOnMenu) { _leaveLobbyOnMenu = false; StartCoroutine(LeaveLobbySoon()); }
            };
        }

        // A replay is visual only. A stray click on the menu behind it can join a real lobby or
        // start a matchmaking search while a replay is open. If we end up in one, close the
        // replay and get out of it.
        private void GuardLobby()
        {
            // Does nothing without a SteamLobby, or once a leave is already pending. That stops
            // repeat calls from exiting twice.
            var sl = SteamLobby.Instance;
            if (sl == null || _leaveLobbyOnMenu) return;
            if (sl.inSteamLobby)
            {
                Plugin.Log.LogWarning("A lobby was joined while a replay was open; closing the replay and leaving the lobby");
                // The flag is set before Exit so the MainMenu sceneLoaded handler in Awake starts
                // LeaveLobbySoon.
                _leaveLobbyOnMenu = true;
                MenuNotice = "The replay was closed because a lobby was joined behind it (a stray click on the menu?). You've left that lobby.";
                Exit();
                return;
            }
            if (sl.findingQuickMatchLobby)
            {
                Plugin.Log.LogWarning("A quick match search started while a replay was open; cancelled it");
                // A failure to cancel is logged and the toast still shows.
                try { sl.CancelQuickMatch(); } catch (Exception e) { Plugin.Log.LogWarning("Cancelling quick match failed: " + e.Message); }
                Toast("Quick match search cancelled (a replay is open)", 5f);
            }
        }

        /// <summary>
        /// Waits one second of real time, which is unaffected by `timeScale`, after the menu loads
        /// before leaving. Failures are logged, not thrown.
        /// </summary>
        private static IEnumerator LeaveLobbySoon()
        {
            yield return new WaitForSecondsRealtime(1f);
            try { SteamLobby.Instance?.LeaveLobby(); Plugin.Log.LogInfo("Left the lobby that was joined during the replay"); }
            catch (Exception e) { Plugin.Log.LogWarning("Leaving the lobby failed: " + e.Message); }
        }

        /// <summary>Start a replay. <paramref name="startAt"/> is what to play first (normally the
        /// in-point, else 0); <paramref name="inPoint"/>/<paramref name="outPoint"/> are the range for
        /// shift+arrow to snap between, which can differ from where playback begins.</summary>
        public void Open(ReplayMeta meta, float startAt, float? inPoint = null, float? outPoint = null)
        {
            // A second Open while a replay is active, including during loading, is ignored.
            if (Active) return;
            StartCoroutine(OpenRoutine(meta, startAt, inPoint, outPoint));
        }

        private IEnumerator OpenRoutine(ReplayMeta meta, float startAt, float? inPoint, float? outPoint)
        {
            // `Active` is raised before any loading so SuspendGame and Open's guard apply at once.
            // The yield lets one frame pass before the blocking file read.
            Active = true;
            _phase = Phase.Loading;
            _loadError = null;
            _meta = meta;
            _zoomEnd = -1f;
            _uiVisible = true;
            yield return null;

            try
            {
                _data = ReplayIO.Read(meta.ReplayPath);
                // An empty recording is treated like a read failure. Both reset to Idle without
                // touching the current scene.
                if (_data.Frames.Count == 0) throw new InvalidDataException("Replay has no frames");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read replay: {e}");
                _loadError = e.Message;
                MenuNotice = "Couldn't open " + meta.ReplayFile + ": " + e.Message;
                _phase = Phase.Idle; Active = false;
                yield break;
            }

            string scene = _data.Header.Scene;
            // This is false when the recorded map isn't in this build's scene list. Playback stops
            // before any scene change.
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                _loadError = $"Map '{scene}' isn't available in this version of the game.";
                MenuNotice = _loadError;
                _phase = Phase.Idle; Active = false;
                yield break;
            }

            // Hide the menu's UI before the map loads.
            HideAllUi();
            // The handler is attached only around this load. It neutralises the map's root objects
            // and hides their canvases as the scene arrives, before their UI can show.
            SceneManager.sceneLoaded += OnSceneLoaded;
            AsyncOperation op = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Single);
            while (op != null && !op.isDone) yield return null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            yield return null;          // let Awake/Start of that scene's objects run

            // Exit may have cleared `Active` while the map loaded. In that case nothing is built.
            if (!Active) yield break;

            try
            {
                // The camera comes first because BuildPuppets passes `_cam` to Neutralize and
                // writes its culling mask. Audio is bound after puppets exist.
                SetupCamera();
                BuildPuppets();
                _hudBoundTo = null;
                _audio.Bind(_data, _puppets, _cam != null ? _cam.transform : null);
                // Lets the audio side recognise objects spawned for events or held in `_restored`.
                // Each list is scanned from its end.
                _audio.IsEffectObject = go => _eventSpawned.Contains(go) ||
                                              _restored.Values.Any(l => { for (int i = l.Count; i-- > 0;) if (l[i] == go) return true; return false; });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Replay setup failed: {e}");
                // Setup failures go through Exit, so anything already built is torn down and the
                // menu reloads. The notice is set after Exit.
                _phase = Phase.Ready; Exit(); MenuNotice = "Couldn't play " + meta.ReplayFile + ": " + e.Message;
                yield break;
            }

            _phase = Phase.Ready;
            _playing = true;
            _speedIndex = 4;
            _camMode = CamMode.Original;
            // In and out points are clamped to 0..Duration. A missing value stays null.
            _in = inPoint.HasValue ? Mathf.Clamp(inPoint.Value, 0f, _data.Duration) : (float?)null;
            _out = outPoint.HasValue ? Mathf.Clamp(outPoint.Value, 0f, _data.Duration) : (float?)null;
            FindLocalKills();
            // Emptied so no entries from a previous replay remain before the first seek.
            _lastEye.Clear();
            Seek(Mathf.Clamp(startAt, 0f, _data.Duration));

            // The warning appears only when the header records a version and it differs from the
            // running game.
            if (!string.IsNullOrEmpty(_data.Header.GameVersion) && _data.Header.GameVersion != Application.version)
                Toast($"Recorded on game version {_data.Header.GameVersion} (you have {Application.version}): some objects may be missing", 6f);
            Plugin.Log.LogDebug($"Physics autoSimulation={Physics.autoSimulation} fixedDelta={Time.fixedDeltaTime}");
            // A diagnostics failure does not stop playback.
            try { LogPuppetDiagnostics(); } catch (Exception e) { Plugin.Log.LogWarning("Diagnostics failed: " + e.Message); }
            Plugin.Log.LogInfo($"Playing {_meta.ReplayFile}: {_data.Frames.Count} frames, {_data.Objects.Count} objects, {_data.Events.Count} events" +
                               (_data.Truncated ? " (recording was cut short)" : ""));
        }

        /// <summary>
        /// Runs for the replay's map only, while OpenRoutine is subscribed. Child canvases are
        /// searched including inactive ones. Only canvases this code turned off are recorded, so
        /// Exit re-enables just those.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            foreach (var go in scene.GetRootGameObjects())
            {
                PuppetFactory.Neutralize(go, null);
                foreach (var c in go.GetComponentsInChildren<Canvas>(true))
                {
                    if (c.enabled) { c.enabled = false; _hiddenUi.Add(c); }
                }
            }
        }

        /// <summary>
        /// Does nothing unless a replay is active. `_returningToMenu` and its timestamp keep
        /// SuspendGame true for up to 30 s after `Active` clears, or until the MainMenu sceneLoaded
        /// handler clears it.
        /// </summary>
        public void Exit()
        {
            if (!Active) return;
            BackToBrowser = true;
            Teardown();
            Active = false;
            _phase = Phase.Idle;
            // The null check skips canvases already destroyed along with the replay's map.
            foreach (var c in _hiddenUi) if (c != null) c.enabled = true;
            _hiddenUi.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _returningToMenu = true;
            _returningSince = Time.unscaledTime;
            SceneManager.LoadScene("MainMenu");
        }

        /// <summary>
        /// Restores `timeScale` to 1 and `captureFramerate` to 0, which returns to real-time frame
        /// stepping. Only puppets this code instantiated are destroyed; map objects are left to the
        /// scene unload.
        /// </summary>
        private void Teardown()
        {
            StopRender(cancelled: true);
            if (_audioPass != null) { _audioPass.Tap.Stop(); _audioPass = null; }
            _phase = Phase.Idle;
            Time.timeScale = 1f;
            Time.captureFramerate = 0;
            ClearEventSpawned();
            ClearRestored();
            _restoreRules = null;
            _hud.Dispose();
            Plugin.Log.LogInfo("Replay closed, " + _audio.Stats);
            _audio.Dispose();
            _postFx.Dispose();
            ClearViewmodelStyle();
            _vmItems.Clear();
            _slideBody = null; _slideHidden.Clear();
            foreach (var p in _puppets)
                if (p != null && p.Owned && p.Go != null) Object.Destroy(p.Go);
            // This is replaced with an empty array rather than null, so loops over puppets still
            // run safely.
            _puppets = Array.Empty<Puppet>();
            _data = null;
            _flyPaths = null;
        }

        // ------------------------------------------------------------------ per-frame

        // With a map loaded the game can later bring up UI of its own (its pause menu, the
        // game-over screen). Anything that appears while we're playing gets hidden again, except
        // our own HUD and world-space canvases.
        private void KeepUiHidden()
        {
            // Throttled to once per 0.25 s of real time.
            if (Time.realtimeSinceStartup < _nextUiCheck) return;
            // Checks at most once per quarter second of real time, because FindObjectsOfType is costly.
            _nextUiCheck = Time.realtimeSinceStartup + 0.25f;
            foreach (var c in FindObjectsOfType<Canvas>())
            {
                // Skips nested canvases because they follow their root, world-space canvases
                // because they are part of the scene, and canvases already off.
                if (c == null || !c.enabled || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) continue;
                if (_hud.UsesCanvas(c)) continue;
                // Disabled on every check. Each canvas goes into `_hiddenUi` only once, so Exit
                // re-enables it once.
                c.enabled = false;
                if (!_hiddenUi.Contains(c))
                {
                    _hiddenUi.Add(c);
                    Plugin.Log.LogDebug($"[ui] hid canvas '{c.name}' that came up during the replay");
                }
            }
        }

        /// <summary>
        /// Runs before the map loads, so it covers canvases already in loaded scenes, including
        /// inactive ones.
        /// </summary>
        private void HideAllUi()
        {
            // includeInactive, otherwise any canvas that's inactive while the first scene loads
            // is missed and shows up once it activates mid-replay.
            foreach (var c in Resources.FindObjectsOfTypeAll<Canvas>())
            {
                if (c == null) continue;
                // Prefab assets have no valid scene and are left alone.
                if (!c.gameObject.scene.IsValid()) continue;             // prefabs
                if (!c.enabled) continue;
                c.enabled = false;
                _hiddenUi.Add(c);
            }
        }

        // ------------------------------------------------------------------ scene + camera

        private void SetupCamera()
        {
            // Prefer the scene's own main camera.
            GameObject mainCam = GameObject.Find("Main Camera");
            // Falls back from the object named "Main Camera" to `Camera.main`, then to a new
            // camera.
            _cam = mainCam != null ? mainCam.GetComponent<Camera>() : null;
            if (_cam == null) _cam = Camera.main;
            if (_cam == null)
            {
                var go = new GameObject("Streplay Camera");
                _cam = go.AddComponent<Camera>();
            }
            // The scene's KillCam component is switched off on the chosen camera and kept for
            // remote-player setup.
            _sceneKillCam = _cam.GetComponent<KillCam>();
            if (_sceneKillCam != null) _sceneKillCam.enabled = false;
            _cam.gameObject.SetActive(true);
            _cam.enabled = true;
            _cam.tag = "MainCamera";
            // Depth 100 draws after cameras of lower depth.
            _cam.depth = 100f;
            _cam.fieldOfView = Plugin.DefaultFov.Value;
            // Keep the near clip small so close geometry isn't cut away.
            if (_cam.nearClipPlane > 0.05f) _cam.nearClipPlane = 0.05f;
            // `_baseNear` records the near plane after it is capped at 0.05.
            _baseNear = _cam.nearClipPlane;
            // The scene can carry other cameras; keep them from rendering over us.
            foreach (var c in Camera.allCameras)
                if (c != _cam && c.targetTexture == null) c.enabled = false;
            foreach (var l in FindObjectsOfType<AudioListener>())
                l.enabled = l.gameObject == _cam.gameObject;
            if (_cam.GetComponent<AudioListener>() == null) _cam.gameObject.AddComponent<AudioListener>();

            // The free camera starts at the first frame's recorded pose.
            _freePos = _data.Frames[0].CamPos;
            Vector3 e = _data.Frames[0].CamRot.eulerAngles;
            _yaw = e.y;
            // Euler x comes as 0..360. Values above 180 become negative, so 350 gives -10.
            _pitch = e.x > 180f ? e.x - 360f : e.x;
            _fov = Plugin.DefaultFov.Value;
        }

        private void BuildPuppets()
        {
            // scene objects by ID
            Dictionary<ulong, NetworkObject> scene = new Dictionary<ulong, NetworkObject>();
            // `FindObjectsOfTypeAll` includes inactive objects. The scene check drops assets, and
            // a SceneId of 0 is not indexed. With duplicate ids, the later object wins.
            foreach (NetworkObject no in Resources.FindObjectsOfTypeAll<NetworkObject>())
                if (no != null && no.gameObject.scene.IsValid() && Net.SceneId(no) != 0) scene[Net.SceneId(no)] = no;

            // Only objects present in at least one frame get a puppet.
            var used = new HashSet<int>();
            foreach (var f in _data.Frames)
                foreach (var s in f.Objects) used.Add(s.Obj);

            // A hat sent with ChangeDress fills in cosmetics that don't name one yet.
            PuppetFactory.LoggedCosmetics.Clear();
            foreach (var ev in _data.Events)
            {
                // Only `ChangeDress` events with an object index and a scene reference as second
                // argument count. A hat is filled in only where none is set yet.
                if (ev.Method != "ChangeDress" || ev.Obj < 0 || ev.Args.Length < 2) continue;
                if (!(ev.Args[1] is ArgSceneRef hat)) continue;
                Cosmetics cos = _data.Objects[ev.Obj].Cosmetics ??= new Cosmetics();
                // The name is the part after the last '/'. For example, "A/B/Hat" gives "Hat", and
                // a path without '/' is used whole.
                if (string.IsNullOrEmpty(cos.Hat) && !string.IsNullOrEmpty(hat.Path))
                    cos.Hat = Recorder.CloneName(hat.Path.Substring(hat.Path.LastIndexOf('/') + 1));
            }

            // Both arrays are indexed by `info.Index`. Slots of unused or skipped objects stay
            // null.
            _puppets = new Puppet[_data.Objects.Count];
            _nextLookup = new int[_data.Objects.Count];
            int made = 0, skipped = 0;
            foreach (var info in _data.Objects)
            {
                if (!used.Contains(info.Index)) continue;
                GameObject go = null;
                bool owned = false;
                // Scene objects reuse the map's own object and are not owned, so Teardown won't
                // destroy them. Others are instantiated inactive and neutralised against the
                // replay camera.
                if (info.IsSceneObject)
                {
                    if (scene.TryGetValue(info.SceneId, out var no)) go = no.gameObject;
                }
                else
                {
                    go = PuppetFactory.InstantiateInactive(info);
                    owned = go != null;
                    if (owned)
                    {
                        PuppetFactory.Neutralize(go, _cam);
                        if (info.IsPlayer) PuppetFactory.SetupAsRemotePlayer(go, _sceneKillCam);
                    }
                }
                if (go == null) { skipped++; continue; }

                Puppet p = new Puppet { Info = info, Go = go, Owned = owned };
                p.Bind();
                // Rigidbodies are collected for non-player puppets only.
                if (!info.IsPlayer)
                    p.Bodies = go.GetComponentsInChildren<Rigidbody>(true);
                // Cosmetics and outlines are applied only to instantiated players. A failure is
                // logged and skips just that step for that puppet.
                if (owned && info.IsPlayer)
                {
                    try { PuppetFactory.ApplyCosmetics(p); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Cosmetics failed for {info.Name}: {e.Message}"); }
                    try { PuppetFactory.ApplyOutline(p, Plugin.PlayerOutlines.Value); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Outline failed for {info.Name}: {e.Message}"); }
                }
                _puppets[info.Index] = p;
                made++;
            }
            // Remembers which outline setting was applied.
            _outlines = Plugin.PlayerOutlines.Value;
            if (skipped > 0) Plugin.Log.LogWarning($"{skipped} recorded objects have no matching prefab/scene object and will be skipped");
            Plugin.Log.LogDebug($"Created {made} replay objects");

            // The camera mask that makes players visible first-person.
            PlayerSetup ps = _puppets.Where(p => p != null && p.Info.IsPlayer).Select(p => p.Go.GetComponent<PlayerSetup>()).FirstOrDefault(s => s != null);
            // A mask read through reflection is used only when it is non-zero. Otherwise the
            // camera mask is left as it was.
            if (ps != null && F_HighMask?.GetValue(ps) is LayerMask m && m.value != 0)
            {
                Plugin.Log.LogDebug($"Camera mask {_cam.cullingMask:X8} -> player mask {m.value:X8}");
                _cam.cullingMask = _maskWorld = m.value;
                // The first-person mask adds the low mask, if one is read, and bit 256 (layer 8)
                // to the world mask.
                _maskFirstPerson = m.value | (F_LowMask?.GetValue(ps) is LayerMask low ? low.value : 0) | 256;
            }
            // This runs after the masks are set because it may overwrite `_maskFirstPerson`.
            BuildViewmodelCameras();
            LogPostProcess();
            // A post-processing setup failure is logged and playback continues.
            try { SetupPostFx(); }
            catch (Exception e) { Plugin.Log.LogWarning("Post-processing setup failed: " + e.Message); }
        }

        /// <summary>
        /// Logs post-processing state only. Nothing here changes the scene.
        /// </summary>
        private void LogPostProcess()
        {
            PostProcessLayer layer = _cam.GetComponent<PostProcessLayer>();
            Plugin.Log.LogDebug("[pp] replay cam layer=" + (layer != null
                ? $"yes enabled={layer.enabled} mask={layer.volumeLayer.value:X8} trigger={(layer.volumeTrigger != null ? layer.volumeTrigger.name : "null")}"
                : "none"));
            foreach (var v in Resources.FindObjectsOfTypeAll<PostProcessVolume>())
            {
                if (v == null || !v.gameObject.scene.IsValid()) continue;
                Plugin.Log.LogDebug($"[pp] volume {Recorder.ScenePath(v.transform)} enabled={v.enabled} active={v.gameObject.activeInHierarchy} global={v.isGlobal} layer={v.gameObject.layer} prio={v.priority} weight={v.weight} profile={(v.sharedProfile != null ? v.sharedProfile.name : "null")}");
            }
            // What the local player's camera has.
            FirstPersonController fpc = _puppets.FirstOrDefault(p => p != null && p.IsLocalPlayer)?.Go.GetComponent<FirstPersonController>();
            if (fpc != null && fpc.playerCamera != null)
            {
                PostProcessLayer pl = fpc.playerCamera.GetComponent<PostProcessLayer>();
                Plugin.Log.LogDebug("[pp] player cam layer=" + (pl != null ? $"yes mask={pl.volumeLayer.value:X8} aa={pl.antialiasingMode}" : "none"));
            }
        }

        private void BuildViewmodelCameras()
        {
            // Reset on every build so cameras from a previous replay aren't reused.
            _vmCams.Clear();
            _weaponCam = null;
            _styled = false;
            Puppet local = _puppets.FirstOrDefault(p => p != null && p.IsLocalPlayer && p.Vm.Length > 0);
            PlayerSetup setup = local != null ? local.Go.GetComponent<PlayerSetup>() : null;
            // Needs a local player puppet with viewmodel parts and at least two setup cameras. The
            // camera at index 0 is not copied.
            if (setup == null || !(F_SetupCameras?.GetValue(setup) is Camera[] cams) || cams.Length < 2) return;
            // Copies of the player's extra cameras, following the replay camera.
            for (int i = 1; i < cams.Length; i++)
            {
                Camera src = cams[i];
                if (src == null) continue;
                var go = new GameObject($"Streplay Viewmodel Cam {i}");
                // Parented with a zero local pose so each copy follows the replay camera.
                go.transform.SetParent(_cam.transform, false);
                Camera c = go.AddComponent<Camera>();
                c.CopyFrom(src);
                c.targetTexture = null;
                // `targetTexture` is cleared so the copy draws to the screen. Depth-only clearing
                // and a higher depth per index layer it over the replay camera. Copies start
                // disabled.
                c.clearFlags = CameraClearFlags.Depth;
                c.depth = _cam.depth + i;
                c.enabled = false;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                _vmCams.Add(c);
                if (i == 1)
                {
                    // The first copy serves as the weapon camera. Its clip planes and FOV are
                    // saved.
                    _weaponCam = c;
                    _weaponNear = c.nearClipPlane; _weaponFar = c.farClipPlane; _weaponFov = c.fieldOfView;
                }
                Plugin.Log.LogDebug($"Viewmodel camera {i}: fov={c.fieldOfView} mask={c.cullingMask:X8} near={c.nearClipPlane}");
            }
            // When copies exist, the first-person mask falls back to the world mask.
            if (_vmCams.Count > 0) { _maskFirstPerson = _maskWorld; }
        }
    }
}
