/*
 * Draws the render settings panel, maps recorded player objects to stable player keys, turns
 * keyboard shortcuts into playback and camera changes, and exposes test hooks that set the same
 * fields directly. The panel is immediate-mode: each call reads the Plugin config entries, draws
 * the controls and writes any change straight back, so the config is the only state that lasts
 * between frames apart from the cached field texts. PlayerKey, Current and PlayerKeys together
 * resolve which puppet a POV shortcut or SetPov targets at the current time _t. HandleInput checks
 * rendering, the audio pass and keyboard focus first, each of which returns early, and only then
 * handles the ordinary shortcuts.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Streplay;

/// <summary>
/// The playback scene: timeline, camera modes and the replicated HUD.
/// </summary>
internal sealed partial class ReplayPlayer : MonoBehaviour
{
    /// <summary>
    /// Render-panel setup for a bigger window. Everything here is a form, a limit and a label: no scene, no puppets, no state.
    /// </summary>
    private void DrawRenderPanel()
    {
        const float pw = 660f;
        // The base height fits two rows of HUD chips, and each further row adds 32. With 10 parts:
        // (10+3)/4 = 3 rows, so 748 + (3−2)·32 = 780.
        float ph = 748f + (((HudReplay.Parts.Length + 3) / 4) - 2) * 32f;   // HUD parts: 4 a row
        // The panel's bottom edge sits 178 px above the screen bottom, and it grows upward.
        var r = new Rect(16f, Ui.H - 150f - 16f - 12f - ph, pw, ph);
        // If the top would rise above 12 px, the overflow is cut from the height and the top is
        // pinned. With Ui.H = 900 and ph = 780: y = −58, so ph becomes 780 − 70 = 710 at y = 12.
        if (r.y < 12f) { ph += r.y - 12f; r = new Rect(r.x, 12f, pw, ph); }
        Claim(r);
        Ui.Panel(r);
        Ui.Text(new Rect(r.x + 22f, r.y + 12f, 200f, 30f), "RENDER", 22, Ui.Bright, true, anchor: TextAnchor.MiddleLeft);
        // The range runs from the in point (or the playhead) to the out point (or the end). An out
        // point at or before the start falls back to the full duration.
        float a = _in ?? _t, b = _out ?? _data.Duration;
        if (b <= a) b = _data.Duration;
        // Clamped to at least 1 so the seconds-of-video division below can't divide by zero.
        int fps = Mathf.Max(1, Plugin.RenderFps.Value);
        var ramp = RampFor(a, b);
        int frames = PlanFrames(a, b, Speed, fps, ramp).frames;
        // For example, 360 frames at 60 fps reads "6.00 s of video".
        Ui.Text(new Rect(r.x + 22f, r.y + 40f, pw - 260f, 18f),
            $"{Fmt(a)} → {Fmt(b)}  ·  {(float)frames / fps:0.00} s of video  ·  {frames} frames", 12, Ui.Dim, false, anchor: TextAnchor.MiddleLeft);

        float startW = Ui.AutoW("Start render", Ui.IconFilm, 36f, 14);
        if (Ui.Button(new Rect(r.xMax - 52f - startW, r.y + 16f, startW, 36f), "Start render", false, Ui.Kind.Accent, Ui.IconFilm, 14, "Render the clip range (or from here to the end) from the camera you're in"))
            _startRender = true;
        if (Ui.Button(new Rect(r.xMax - 44f, r.y + 18f, 32f, 32f), "", false, Ui.Kind.Ghost, Ui.IconClose, 12, "Close (R)"))
            _renderPanel = false;
        Ui.Fill(new Rect(r.x + 16f, r.y + 66f, pw - 32f, 1f), Ui.Line);

        float lx = r.x + 22f;
        float fx = r.x + 140f;   // field column, shared by every row
        float y = r.y + 78f;
        void Label(string s) => Ui.Text(new Rect(lx, y, 116f, 30f), s.ToUpperInvariant(), 12, Ui.Dim, true, anchor: TextAnchor.MiddleLeft);
        void Section(string s) { Ui.Heading(new Rect(lx, y, 200f, 18f), s); y += 22f; }

        Section("Output");
        Label("Size");
        int w = Plugin.RenderWidth.Value, h = Plugin.RenderHeight.Value;
        // -1 marks a typed size that matches none of the three presets.
        int preset = w == 1920 && h == 1080 ? 0 : w == 2560 && h == 1440 ? 1 : w == 3840 && h == 2160 ? 2 : -1;
        int np = Ui.Segmented(new Rect(fx, y, 230f, 30f), new[] { "1080p", "1440p", "4K" }, preset);
        if (np != preset)
        {
            (Plugin.RenderWidth.Value, Plugin.RenderHeight.Value) = np switch { 1 => (2560, 1440), 0 => (1920, 1080), _ => (3840, 2160) };
            // The cached width and height texts are cleared so the fields below don't keep the old
            // typed size after a preset is picked.
            _wText = _hText = null;
        }
        IntField(new Rect(fx + 244f, y, 70f, 30f), ref _wText, Plugin.RenderWidth);
        Ui.Text(new Rect(fx + 318f, y, 14f, 30f), "×", 13, Ui.Dim, false, anchor: TextAnchor.MiddleCenter);
        IntField(new Rect(fx + 334f, y, 70f, 30f), ref _hText, Plugin.RenderHeight);
        y += 36f;
        Label("Frame rate");
        var fpsOptions = new[] { 30, 60, 120, 240 };
        // -1 when the rate was typed, such as 50.
        int fi = Array.IndexOf(fpsOptions, Plugin.RenderFps.Value);
        int nf = Ui.Segmented(new Rect(fx, y, 230f, 30f), new[] { "30", "60", "120", "240" }, fi);
        if (nf != fi) { Plugin.RenderFps.Value = fpsOptions[nf]; _fpsText = null; }
        IntField(new Rect(fx + 244f, y, 70f, 30f), ref _fpsText, Plugin.RenderFps);   // any value: the fixed steps are just a shortcut
        Ui.Text(new Rect(fx + 320f, y, 40f, 30f), "fps", 12, Ui.Dim, false, anchor: TextAnchor.MiddleLeft);
        y += 36f;
        Label("Format");
        var fmts = new[] { RenderFormat.H264, RenderFormat.H265, RenderFormat.ProRes4444, RenderFormat.PngSequence };
        int fm = Array.IndexOf(fmts, Plugin.RenderFormatSetting.Value);
        // The last array gives relative segment widths, so the longer "ProRes 4444" label gets a
        // wider segment.
        int nm = Ui.Segmented(new Rect(fx, y, 404f, 30f), new[] { "H.264", "H.265", "ProRes 4444", "PNG" }, fm, new[] { 1f, 1f, 1.5f, 0.9f });
        if (nm != fm) Plugin.RenderFormatSetting.Value = fmts[nm];
        y += 36f;
        Label("Sound");
        int na = Ui.Segmented(new Rect(fx, y, 140f, 30f), new[] { "Off", "On" }, Plugin.RenderAudio.Value ? 1 : 0);
        // This is written every frame, not only when the segment changes.
        Plugin.RenderAudio.Value = na == 1;
        if (Plugin.RenderAudio.Value)
            Ui.Text(new Rect(fx + 152f, y, 300f, 30f), "recorded in real time before the render", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 42f;

        Section("Motion");
        Label("Motion blur");
        int[] bl = { 8, 16, 32, 64 };   // the count the renderer actually blends: off, or one of these
        // Segment 0 is Off and segment k is bl[k−1]. A stored sub-frame count outside bl gives
        // IndexOf −1, so it shows as Off.
        int bi = Plugin.RenderMotionBlur.Value ? Array.IndexOf(bl, Plugin.RenderSubFrames.Value) + 1 : 0;
        int nb = Ui.Segmented(new Rect(fx, y, 300f, 30f), new[] { "Off", "8", "16", "32", "64" }, bi);
        if (nb != bi)
        {
            Plugin.RenderMotionBlur.Value = nb > 0;
            // For example, picking segment 3 stores bl[2] = 32 sub-frames.
            if (nb > 0) Plugin.RenderSubFrames.Value = bl[nb - 1];
        }
        Ui.Text(new Rect(fx + 312f, y, 160f, 30f), "sub-frames per frame", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 36f;
        Label("Shutter");
        float[] shut = { 90f, 180f, 270f, 360f };
        // Approximately is used because the stored float may not match the literal exactly.
        int si = Array.FindIndex(shut, s => Mathf.Approximately(s, Plugin.RenderShutter.Value));   // -1 when it's a typed value
        int ns = Ui.Segmented(new Rect(fx, y, 300f, 30f), new[] { "90°", "180°", "270°", "360°" }, si);
        if (ns != si) { Plugin.RenderShutter.Value = shut[ns]; _shutterText = null; }
        // The text is rebuilt from the value only when it has been cleared. The "0" format rounds,
        // so 172.8 shows as "173".
        _shutterText ??= Plugin.RenderShutter.Value.ToString("0", CultureInfo.InvariantCulture);
        string sv = Ui.Field(new Rect(fx + 312f, y, 56f, 30f), _shutterText, 3);
        if (sv != _shutterText)
        {
            _shutterText = sv;
            // A comma is read as a decimal point. Only values from 1 to 360 are committed; other
            // text stays in the field but leaves the setting unchanged.
            if (float.TryParse(sv.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) && dv >= 1f && dv <= 360f)
                Plugin.RenderShutter.Value = dv;
        }
        y += 36f;
        Label("Blur look");
        // Segment index 1 is cast to BlurWeighting value 1 and index 0 to value 0. The current
        // selection is 1 only when the setting is Gaussian.
        var wt = (BlurWeighting)(Ui.Segmented(new Rect(fx, y, 300f, 30f),
            new[] { "Film", "Smooth" }, Plugin.RenderBlurWeighting.Value == BlurWeighting.Gaussian ? 1 : 0) == 1 ? 1 : 0);
        if (wt != Plugin.RenderBlurWeighting.Value)
        {
            Plugin.RenderBlurWeighting.Value = wt;
            // Changing the look also resets the shutter: Gaussian gets 360°, the other gets 180°.
            // The text is cleared so the shutter field shows the new value.
            Plugin.RenderShutter.Value = wt == BlurWeighting.Gaussian ? 360f : 180f;
            _shutterText = null;
        }
        Ui.Tip(new Rect(fx, y, 300f, 30f), "Film: even streaks like a camera. Smooth: soft, frame-blended blur like HLAE / RSMB (sets a 360° shutter)");
        Ui.Text(new Rect(fx + 312f, y, 200f, 30f), wt == BlurWeighting.Gaussian ? "HLAE / RSMB style" : "camera shutter", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 36f;
        Label("Slow-mo");
        float[] slows = { 0.2f, 0.3f, 0.5f };
        // Same scheme as motion blur: 0 is Off, otherwise the matching speed's index + 1. An
        // unlisted speed shows as Off.
        int sm = Plugin.SlowMoKills.Value ? Array.FindIndex(slows, v => Mathf.Approximately(v, Plugin.SlowMoSpeed.Value)) + 1 : 0;
        int nsm = Ui.Segmented(new Rect(fx, y, 300f, 30f), new[] { "Off", "0.2x", "0.3x", "0.5x" }, sm);
        if (nsm != sm)
        {
            Plugin.SlowMoKills.Value = nsm > 0;
            if (nsm > 0) Plugin.SlowMoSpeed.Value = slows[nsm - 1];
        }
        if (Plugin.SlowMoKills.Value)
        {
            float[] holds = { 0.3f, 0.6f, 1f };   // the length of the slow part itself (the ramps are separate)
            // -1 when the stored hold is not one of the three steps, so no segment is highlighted.
            int hi = Array.FindIndex(holds, v => Mathf.Approximately(v, Plugin.SlowMoHold.Value));
            int nh = Ui.Segmented(new Rect(fx + 312f, y, 180f, 30f), new[] { "0.3s", "0.6s", "1s" }, hi);
            if (nh != hi) Plugin.SlowMoHold.Value = holds[nh];
            Ui.Tip(new Rect(fx + 312f, y, 180f, 30f), "How long the kill stays fully slowed (replay time)");
        }
        else Ui.Text(new Rect(fx + 312f, y, 200f, 30f), "eases in and out around your kills", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 42f;

        Section("Look");
        Label("Game HUD");
        for (int i = 0; i < HudReplay.Parts.Length; i++)
        {
            var cfg = Plugin.HudShow[i];
            // Four chips per row: column i % 4 is 124 px wide and row i / 4 is 32 px tall, so part
            // 5 sits in column 1 of row 1.
            if (Ui.Chip(new Rect(fx + (i % 4) * 124f, y + (i / 4) * 32f, 118f, 26f), HudReplay.Parts[i].Label, cfg.Value, cfg.Value ? "Shown: click to hide it in My view and renders" : "Hidden: click to show it"))
                cfg.Value = !cfg.Value;
        }
        // Moves down by the same row count used for the panel height, plus a 6 px gap.
        y += ((HudReplay.Parts.Length + 3) / 4) * 32f + 6f;
        Label("Outlines");
        int no = Ui.Segmented(new Rect(fx, y, 140f, 30f), new[] { "Off", "On" }, Plugin.PlayerOutlines.Value ? 1 : 0);
        Plugin.PlayerOutlines.Value = no == 1;
        Ui.Text(new Rect(fx + 152f, y, 300f, 30f), "around players, in your outline colours", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 36f;
        Label("Viewmodel");
        bool hasKestrel = KestrelViewmodels.Installed;
        // Greys out the viewmodel choice when Kestrel is not installed. GUI.enabled is restored
        // right after, so later controls stay active.
        GUI.enabled = hasKestrel;
        var vm = new Rect(fx, y, 200f, 30f);
        int nv = Ui.Segmented(vm, new[] { "Default", "Kestrel" }, hasKestrel && Plugin.Viewmodel.Value == ViewmodelStyle.Kestrel ? 1 : 0);
        GUI.enabled = true;
        // The setting is written only when Kestrel is installed, so a saved Kestrel choice
        // survives while the display falls back to Default.
        if (hasKestrel) Plugin.Viewmodel.Value = nv == 1 ? ViewmodelStyle.Kestrel : ViewmodelStyle.Default;
        Ui.Text(new Rect(fx + 212f, y, 300f, 30f), hasKestrel ? "Kestrel: as set in Minimal Viewmodels Reborn" : "Kestrel needs Minimal Viewmodels Reborn", 11, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 36f;
        Label("Folder");
        // Input is capped at 200 characters.
        string folder = Ui.Field(new Rect(fx, y, pw - 160f, 30f), Plugin.RenderFolder.Value, 200);
        if (folder != Plugin.RenderFolder.Value) Plugin.RenderFolder.Value = folder;
        // An empty folder shows the default renders path as a faint placeholder over the field.
        if (string.IsNullOrWhiteSpace(Plugin.RenderFolder.Value))
            Ui.Text(new Rect(fx + 10f, y, pw - 180f, 30f), Path.Combine(Plugin.ReplayFolder.Value, "renders"), 12, Ui.Faint, false, anchor: TextAnchor.MiddleLeft);
        y += 40f;
        string ffmpegPath = Ffmpeg.Cached;
        // The ffmpeg line appears only for video formats. A PNG sequence doesn't need ffmpeg.
        if (Plugin.RenderFormatSetting.Value != RenderFormat.PngSequence)
            Ui.Text(new Rect(lx, y, pw - 44f, 34f), ffmpegPath != null ? $"ffmpeg: {ffmpegPath}" : Ffmpeg.NotFoundMessage, 11, ffmpegPath != null ? Ui.Faint : Ui.Warn, wrap: true);
        // y advances even when the ffmpeg line is hidden, so the summary always sits in the same
        // place.
        y += 34f;
        if (_renderSummary != null)
            Ui.Text(new Rect(lx, y, pw - 44f, 34f), _renderSummary, 11, Ui.Good, wrap: true);
    }

    // --- player timeline: POV switches + spectators ---

    /// <summary>Stable identity for a player across recorded objects (same player may own several).</summary>
    private static int PlayerKey(Puppet p)
        => p.Info.Player == null || p.Info.Player.PlayerId < 0 ? -1 - p.Info.Index : p.Info.Player.PlayerId;

    /// <summary>The matching player puppet; prefers the latest-spawned one that is seen now, else the latest spawned by now.</summary>
    private Puppet Current(Func<Puppet, bool> match)
    {
        // alive is the newest matching puppet that is seen now. fallback is the newest one spawned
        // at or before _t. The result is null if neither exists.
        Puppet alive = null, fallback = null;
        foreach (var p in _puppets) if (p != null && p.Info.IsPlayer && match(p))
        {
            // A later SpawnTime wins, so a respawned player resolves to the newest object.
            if (p.Seen && (alive == null || p.Info.SpawnTime > alive.Info.SpawnTime)) alive = p;
            if (p.Info.SpawnTime <= _t && (fallback == null || p.Info.SpawnTime > fallback.Info.SpawnTime)) fallback = p;
        }
        return alive ?? fallback;
    }
    private Puppet CurrentLocal() => Current(p => p.IsLocalPlayer);
    private Puppet CurrentOf(int key) => Current(p => PlayerKey(p) == key);

    /// <summary>Keys for the POV shortcuts: players, in first-spawn order.</summary>
    private int[] PlayerKeys => _puppets.Where(p => p != null && p.Info.IsPlayer)
        .OrderBy(p => p.Info.SpawnTime).Select(PlayerKey).Distinct().ToArray();

    // --- input ---

    private void HandleInput()
    {
        // During a render, only Esc works, and it calls StopRender(true). Every other key is
        // ignored.
        if (_rendering)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) StopRender(true);
            return;
        }
        // While the audio pass runs, Esc cancels it and nothing else reacts.
        if (_audioPass != null)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) CancelAudioPass();
            return;
        }
        // Typing into the render panel's fields captures the keyboard: Esc or Enter drops out, nothing else is a shortcut.
        if (GUIUtility.keyboardControl != 0)
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)) GUIUtility.keyboardControl = 0;
            return;
        }
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.Space)) TogglePlay();
        // Arrows seek 5 s, or 1 s with Shift held.
        if (Input.GetKeyDown(KeyCode.LeftArrow)) Seek(_t - (shift ? 1f : 5f));
        if (Input.GetKeyDown(KeyCode.RightArrow)) Seek(_t + (shift ? 1f : 5f));
        // Comma and period pause and step 1/60 s, so a step always leaves playback paused.
        if (Input.GetKeyDown(KeyCode.Comma)) { _playing = false; Seek(_t - 1f / 60f); }
        if (Input.GetKeyDown(KeyCode.Period)) { _playing = false; Seek(_t + 1f / 60f); }
        if (Input.GetKeyDown(KeyCode.LeftBracket)) JumpMarker(-1);
        if (Input.GetKeyDown(KeyCode.RightBracket)) JumpMarker(1);
        // The speed index is clamped to the bounds of Speeds, so repeated presses stop at the
        // slowest or fastest entry.
        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) _speedIndex = Mathf.Max(0, _speedIndex - 1);
        if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) _speedIndex = Mathf.Min(Speeds.Length - 1, _speedIndex + 1);
        if (Input.GetKeyDown(KeyCode.M)) AddMarkerHere();
        if (Input.GetKeyDown(KeyCode.H)) _uiVisible = !_uiVisible;
        if (Input.GetKeyDown(KeyCode.U)) _hudEnabled = !_hudEnabled;
        // Camera
        if (Input.GetKeyDown(KeyCode.F)) SetFree();
        if (Input.GetKeyDown(KeyCode.V)) _camMode = CamMode.Original;
        if (Input.GetKeyDown(KeyCode.G)) _smoothPov = !_smoothPov;
        if (Input.GetKeyDown(KeyCode.I)) _in = _t;
        if (Input.GetKeyDown(KeyCode.O)) _out = _t;
        if (Input.GetKeyDown(KeyCode.C)) ClipHere();
        if (Input.GetKeyDown(KeyCode.R)) _renderPanel = !_renderPanel;
        // Esc exits and returns at once, skipping the POV keys below.
        if (Input.GetKeyDown(KeyCode.Escape)) { Exit(); return; }
        // POV focus: 1-9 a player, Tab cycles
        var keys = PlayerKeys;
        // Only the first nine players get number keys. Alpha1 + i steps through keys 1 to 9.
        for (int i = 0; i < 9 && i < keys.Length; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) SetPov(keys[i]);
        if (Input.GetKeyDown(KeyCode.Tab) && keys.Length > 0)
        {
            // A POV player not in the list gives −1, so Tab wraps to (−1 + 1) % n = 0, the first
            // player.
            int cur = Array.IndexOf(keys, _povPlayer);
            SetPov(keys[(cur + 1) % keys.Length]);
        }
    }

    // --- test hooks ---

    internal bool TestIsReady => _phase == Phase.Ready;

    internal string TestAudioStats => _audio.Stats;

    internal string TestSeekEvent(string method, float offset)
    {
        // Uses the first recorded event with that method name. The message reports both the target
        // time and the event's own time.
        var ev = _data.Events.FirstOrDefault(e => e.Method == method);
        if (ev == null) return $"no {method} event";
        Seek(ev.T + offset);
        return $"seek {ev.T + offset:0.000} ({method} at {ev.T:0.000})";
    }

    internal string TestSeekView(float after)
    {
        // Finds the first view state whose lens magnitude exceeds 1. ViewFrames maps that view
        // state's index to a frame index, whose time plus `after` becomes the seek target.
        for (int i = 0; i < _data.ViewStates.Count; i++)
        {
            var vs = _data.ViewStates[i];
            if (Mathf.Abs(vs.Lens) <= 1f) continue;
            float at = _data.Frames[_data.ViewFrames[i]].T + after;
            Seek(at);
            return $"seek {at:0.000} (lens {vs.Lens:0.0}, sat {vs.Saturation:0.0})";
        }
        return "no lens change recorded";
    }

    internal void TestSetPlaying(bool on) => _playing = on;
    internal void TestSetSpeed(int i) => _speedIndex = Mathf.Clamp(i, 0, Speeds.Length - 1);
    internal void TestSetHud(bool on) => _hudEnabled = on;
    internal void TestSetUi(bool on) => _uiVisible = on;
    internal void TestClip(float a, float b) { _in = a; _out = b; }

    internal void TestZoom(float a, float b)
    {
        // An empty or inverted range sets _zoomEnd to -1 and leaves _zoomStart as it is.
        if (b <= a) { _zoomEnd = -1f; return; }
        _zoomStart = a;
        _zoomEnd = b;
    }

    internal void TestHelp(bool on) => _help = on;
    internal void TestProbe() => _hud.ProbeCentre(_rendering ? "render" : "window");
    /// <summary>
    /// The offset is applied in the free camera's own orientation, built from pitch and yaw, so
    /// "forward" follows the current view.
    /// </summary>
    internal void TestMoveFree(Vector3 d) => _freePos += Quaternion.Euler(_pitch, _yaw, 0f) * d;

    internal void TestCamAt(Vector3 c)
    {
        // The camera is placed at a fixed offset from c and turned to face it.
        _freePos = c + new Vector3(1.5f, 0.6f, 0.45f);
        var look = Quaternion.LookRotation(c - _freePos).eulerAngles;
        _yaw = look.y;
        // eulerAngles gives x in [0, 360). Values above 180 are shifted to negative pitch, so 350
        // becomes −10.
        _pitch = look.x > 180f ? look.x - 360f : look.x;
        _fov = 60f;
        _camMode = CamMode.Free;
    }

    internal void TestCamItem(string name, float d)
    {
        // Takes the first active puppet whose name starts with the given text. Nothing changes if
        // none matches.
        var item = _puppets.FirstOrDefault(q => q?.Go != null && q.Go.activeInHierarchy && q.Info.Name.StartsWith(name));
        if (item == null) return;
        Vector3 c = item.Go.transform.position;
        _freePos = c + new Vector3(d, 0.4f, d * 0.3f);
        var look = Quaternion.LookRotation(c - _freePos).eulerAngles;
        _yaw = look.y;
        _pitch = look.x > 180f ? look.x - 360f : look.x;
        _fov = 60f;
        _camMode = CamMode.Free;
    }

    internal void TestCamNear(int n, float d)
    {
        var keys = PlayerKeys;
        if (n < 1 || n > keys.Length) return;
        var p = CurrentOf(keys[n - 1]);
        if (p == null) return;
        // The camera aims at a point 1.2 up from the player's origin, placed d along the player's
        // right and 0.3 higher.
        var tr = p.Go.transform;
        Vector3 target = tr.position + Vector3.up * 1.2f;
        _freePos = target + tr.right * d + Vector3.up * 0.3f;
        var look = Quaternion.LookRotation(target - _freePos).eulerAngles;
        _yaw = look.y;
        _pitch = look.x > 180f ? look.x - 360f : look.x;
        _fov = 60f;
        _camMode = CamMode.Free;
    }

    internal void TestHeldDiag()
    {
        foreach (var p in _puppets)
        {
            if (p != null && p.Info.IsPlayer)
            {
                // "-" means the held index is outside _puppets, and "none" means the slot holds no
                // puppet.
                string itemName = p.HeldRight < 0 || p.HeldRight >= _puppets.Length ? "-" : _puppets[p.HeldRight]?.Info.Name ?? "none";
                Plugin.Log.LogDebug($"[held] player obj={p.Info.ObjectId} {p.DisplayName} seen={p.Seen} heldR={p.HeldRight} heldL={p.HeldLeft} "
                    + $"pickup={p.Pickup != null} points={p.HandPoints.Length} "
                    + "itemPuppetR=" + itemName);
            }
            // Only seen puppets with hand points get the distance lines below.
            if (p == null || !p.Seen || p.HandPoints.Length == 0) continue;
            // Hand 0 pairs with the right-held item and hand 1 with the left-held item.
            foreach (var (idx, hand) in new[] { (p.HeldRight, 0), (p.HeldLeft, 1) })
            {
                if (idx < 0 || idx >= _puppets.Length || _puppets[idx]?.Go == null) continue;
                var item = _puppets[idx].Go.transform;
                var point = p.HandPoints.Length > hand ? p.HandPoints[hand] : null;
                if (point == null) continue;
                var rec = _puppets[idx].CurState;
                // The recorded distance prints −1 when the item puppet has no current state.
                Plugin.Log.LogDebug($"[held] {p.DisplayName}{(p.IsLocalPlayer ? " (you)" : "")} hand{hand} {_puppets[idx].Info.Name}: "
                    + $"item→handpoint {Vector3.Distance(item.position, point.position):0.000}m, "
                    + $"recorded→handpoint {(rec != null ? Vector3.Distance(rec.Pos, point.position) : -1f):0.000}m, "
                    + $"item scale {item.lossyScale.x:0.00}, body→item {Vector3.Distance(p.Go.transform.position, item.position):0.00}m");
            }
        }
    }

    internal void TestSetCam(string mode, int n)
    {
        switch (mode)
        {
            case "free":
                SetFree();
                return;
            case "chase":
                _camMode = CamMode.Chase;
                // Each of the chase, orbit and victim cases sets _tpT to negative infinity along
                // with the mode.
                _tpT = float.NegativeInfinity;
                return;
            case "orbit":
                _camMode = CamMode.Orbit;
                _tpT = float.NegativeInfinity;
                return;
            case "victim":
                _camMode = CamMode.VictimCam;
                _tpT = float.NegativeInfinity;
                return;
            case "pov":
                var keys = PlayerKeys;
                if (n >= 1 && n <= keys.Length) SetPov(keys[n - 1]);
                return;
            default:
                // Any other name is parsed case-insensitively as an Angle. An unknown name or None
                // falls back to the Original camera.
                if (Enum.TryParse(mode, true, out Angle angle) && angle != Angle.None) SetAngle(angle, _t, -1f);
                else _camMode = CamMode.Original;
                return;
        }
    }

    private void TogglePlay()
    {
        // Pressing play within 0.01 s of the end restarts from 0.
        if (!_playing && _t >= _data.Duration - 0.01f) Seek(0f);
        _playing = !_playing;
    }

    private void SetFree()
    {
        // The free camera starts from the current camera's pose and FOV, so switching doesn't
        // jump. With no camera, the last free pose is kept.
        if (_cam != null)
        {
            _freePos = _cam.transform.position;
            var e = _cam.transform.rotation.eulerAngles;
            _yaw = e.y;
            _pitch = e.x > 180f ? e.x - 360f : e.x;
            _fov = _cam.fieldOfView;
        }
        _camMode = CamMode.Free;
    }

    private void SetPov(int playerKey)
    {
        _povPlayer = playerKey;
        _camMode = CamMode.Pov;
        var p = CurrentOf(playerKey);
        if (p != null)
        {
            // The smoothing state is seeded from the player's current POV, so the smoothed camera
            // starts there instead of easing in from the previous view.
            _smoothPos = p.PovPos;
            _smoothRot = p.PovRot;
        }
    }
}
