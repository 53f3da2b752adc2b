/*
 * Holds the replay player's shared state and the side panel drawn over the replay. It has fields
 * for cameras, playback speed, UI and hidden objects, cached reflection handles into private
 * fields of game types, and nested types that plan an offline render. The side panel reads the
 * player keys, the local kills and the markers and lays them out as clickable rows through
 * ListRow. A click on a row becomes SetPov, a clip range with a seek, or a plain seek. A RenderJob
 * must run Plan before TimeAt, since TimeAt reads the frame-time table Plan fills, and its speed
 * can be shaped by a SlowMo ramp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Streplay
{
    sealed partial class ReplayPlayer : MonoBehaviour
    {
        /// <summary>
        /// Each entry is a kill time in replay seconds and the victim's key; the side panel lists
        /// them in order, and clicking one sets the in and out points around that time.
        /// </summary>
        List<(float t, int victim)> _localKills = new();

        float _baseNear = 0.05f, _topNear = 0.05f;
        Queue<(UnityEngine.Rendering.AsyncGPUReadbackRequest, int)> _readbacks = new();
        List<Camera> _targeted = new();

        float _tpT = float.NegativeInfinity;
        float _tpFov = 70f;
        Dictionary<int, Vector3> _lastEye = new();
        float _flyLastT = float.NegativeInfinity;

        RaycastHit[] _hits = new RaycastHit[16];

        float _zoomEnd = -1f, _staticFov = 50f;
        Puppet[] _puppets = Array.Empty<Puppet>();
        int[] _nextLookup = Array.Empty<int>();
        /// <summary>
        /// Index into Speeds; 4 picks 1f, normal speed.
        /// </summary>
        int _speedIndex = 4;

        static readonly float[] Speeds = { 0.05f, 0.1f, 0.25f, 0.5f, 1f, 1.5f, 2f, 4f };

        /// <summary>
        /// Each row pairs an angle with its menu label and a tag; Current has an empty tag.
        /// </summary>
        internal static readonly (Angle angle, string label, string tag)[] Angles =
        {
            (Angle.Current, "Current view", ""),
            (Angle.FirstPerson, "First person", "firstperson"),
            (Angle.Chase, "Chase", "chase"),
            (Angle.Orbit, "Orbit", "orbit"),
            (Angle.VictimPov, "Victim POV", "victimpov"),
            (Angle.VictimCam, "Victim cam", "victimcam"),
            (Angle.Drone, "Drone", "drone"),
            (Angle.Low, "Low", "low"),
            (Angle.Flyby, "Flyby", "flyby"),
            (Angle.Sweep, "Sweep", "sweep"),
            (Angle.TopDown, "Top down", "topdown"),
            (Angle.Static, "Static", "static"),
        };

        List<Behaviour> _hiddenUi = new();
        List<GameObject> _eventSpawned = new();
        HudReplay _hud = new();
        ReplayAudio _audio = new();
        bool _hudEnabled = true;

        List<Camera> _vmCams = new();
        int _povPlayer = int.MinValue;
        bool _smoothPov = true;
        float _fov = 90f, _speedMul = 1f;
        ReplayPostFx _postFx = new();
        Dictionary<int, List<GameObject>> _restored = new();
        Dictionary<string, System.Reflection.MethodInfo> _methodCache = new();
        HashSet<string> _warned = new();
        Quaternion _origRot = Quaternion.identity, _smoothRot = Quaternion.identity;
        float _origFov = 90f;
        bool _uiVisible = true;
        List<GameObject> _slideHidden = new();

        List<Renderer> _hiddenArms = new();
        List<Puppet> _vmItems = new();          // every item parented to a viewmodel cam

        List<Rect> _uiRects = new();

        void DrawSidePanel()
        {
            const float w = 300f, rh = 28f;
            var players = PlayerKeys;
            var marks = Markers;
            // Full content height is a 72 px header, 30 px per row and 14 plus 26 around each
            // heading. Empty lists still count one row because they draw a placeholder line. With
            // 4 players, no kills and 2 markers: 72+120+40+30+40+60+10 = 372.
            float content = 72f + players.Length * (rh + 2) + 14 + 26 + Math.Max(1, _localKills.Count) * (rh + 2) + 14 + 26 + Math.Max(1, marks.Count) * (rh + 2) + 10;
            // The panel sits 16 px in from the right and top edges, and its height leaves 150 px
            // at the bottom plus margins; it is capped at 420 while the render panel or help is
            // open.
            var full = new Rect(Ui.W - w - 16, 16, w, Ui.H - 150f - 16 - 16 - 16 - 16);
            if (_renderPanel || _help)
                full.height = Mathf.Min(full.height, 420);
            // Never taller than its content, so short lists give a short panel.
            var outer = new Rect(full.x, Mathf.Min(full.y, 16), w, Mathf.Min(content, full.height));
            Claim(outer);
            Ui.Panel(outer);

            Ui.Text(new Rect(outer.x + 18, outer.y + 12, 140, 24), "STREPLAY", 15, Ui.Bright, true, TextAnchor.MiddleLeft);
            Ui.Text(new Rect(outer.x + 110, outer.y + 12, w - 128, 24),
                _data.Header.Scene.ToUpperInvariant(), 12, Ui.Dim, true, TextAnchor.MiddleRight);

            var view = new Rect(outer.x + 10, outer.y + 42, w - 20, outer.height - 50);
            // Inner scroll height is the content less the 50 the view leaves out: the title strip
            // above it and the margin below.
            float innerH = content - 50;
            if (Event.current.type == EventType.ScrollWheel && view.Contains(Event.current.mousePosition))
            {
                // Wheel delta is scaled by 20 px and clamped so the last row can reach the bottom
                // of the view but no further.
                _sideScroll.y = Mathf.Clamp(_sideScroll.y + Event.current.delta.y * 20, 0, Mathf.Max(0, innerH - view.height));
                Event.current.Use();
            }
            // Clamped again on every call because content or view height can shrink between
            // frames, for example when the 420 cap applies, which would leave an old scroll past
            // the end.
            _sideScroll.y = Mathf.Clamp(_sideScroll.y, 0, Mathf.Max(0, innerH - view.height));
            GUI.BeginGroup(view);
            // Rows are drawn at a y offset by the scroll, and the group clips whatever falls
            // outside the view.
            float cy = -_sideScroll.y;
            // Eight pixels are kept free for the scrollbar thumb only when the content overflows.
            float cw = view.width - (innerH > view.height ? 8 : 0);

            Ui.Heading(new Rect(8, cy, cw, 20), "Players");
            cy += 24;
            for (int i = 0; i < players.Length; i++)
            {
                var p = CurrentOf(players[i]);
                if (p == null) continue;
                // A row lights up when the camera follows that player's POV, or for the local
                // player while the original view is shown.
                bool active = (_camMode == CamMode.Pov && _povPlayer == players[i]) ||
                              (p.IsLocalPlayer && _camMode == CamMode.Original);
                if (ListRow(new Rect(0, cy, cw, rh), $"{i + 1}", p.DisplayName, p.IsLocalPlayer ? "you" : "",
                        active, p.IsLocalPlayer ? Ui.Accent : Ui.TextC))
                    SetPov(players[i]);
                cy += rh + 2;
            }
            cy += 12;

            Ui.Heading(new Rect(8, cy, cw, 20), "Your kills");
            cy += 24;
            if (_localKills.Count == 0) { Ui.Text(new Rect(8, cy, cw, rh), "None in this round", 12, Ui.Faint, false, TextAnchor.MiddleLeft); cy += rh + 2; }
            foreach (var (t, victim) in _localKills)
            {
                // Dropping everything after the dot shows whole seconds, so 75.4 reads 1:15.
                // Clicking makes a clip from preroll before the kill to postroll after it, clamped
                // to 0 and the replay duration, and seeks to its start.
                if (ListRow(new Rect(0, cy, cw, rh), Fmt(t).Split('.')[0], VictimName(victim), "clip", false, Ui.Kill))
                {
                    _in  = Mathf.Max(0, t - Plugin.HighlightPreroll.Value);
                    _out = Mathf.Min(_data.Duration, t + Plugin.HighlightPostroll.Value);
                    Seek(_in.Value);
                }
                cy += rh + 2;
            }
            cy += 12;

            Ui.Heading(new Rect(8, cy, cw, 20), "Markers");
            cy += 24;
            if (marks.Count == 0) { Ui.Text(new Rect(8, cy, cw, rh), "Press M to add one", 12, Ui.Faint, false, TextAnchor.MiddleLeft); cy += rh + 2; }
            foreach (var m in marks)
            {
                // Clicking seeks to the marker preroll seconds before the marker, but not before
                // 0.
                if (ListRow(new Rect(0, cy, cw, rh), Fmt(m.T).Split('.')[0], m.Label, "", false, MarkerColor(m)))
                    Seek(Mathf.Max(0, m.T - Plugin.MarkerPreroll.Value));
                cy += rh + 2;
            }

            GUI.EndGroup();
            if (innerH > view.height)
            {
                // Thumb length is the visible share of the content, and its offset follows the
                // scroll fraction. A 300 px view over 600 px of content gives a 150 px thumb, 75
                // px down at a scroll of 150.
                float hh = view.height / innerH;
                Ui.Fill(new Rect(view.xMax - 4, view.y + (view.height - view.height * hh) * (_sideScroll.y / (innerH - view.height)), 4, view.height * hh), Ui.Wash(0.2f), 2);
            }
        }

        /// <summary>
        /// Draws one list row: a highlight when active or hovered, a slanted colour bar, an
        /// upper-cased lead column, the main text narrowed by 48 px when a tag takes the right end,
        /// and the tag, which turns accent on hover. Returns true on the frame the row is clicked.
        /// </summary>
        bool ListRow(Rect r, string lead, string main, string tag, bool active, Color dot)
        {
            bool hov = Ui.Hover(r);
            if (active) Ui.Slant(r, Ui.Wash(0.1f), Ui.SlantTan);
            else if (hov) Ui.Slant(r, Ui.Wash(0.06f), Ui.SlantTan);
            Ui.Slant(new Rect(r.x + 6, r.y + 7, 6, r.height - 14), active ? Ui.Accent : dot, Ui.SlantTan);
            Ui.Text(new Rect(r.x + 22, r.y, 50, r.height), lead.ToUpperInvariant(), 12, Ui.Dim, true, TextAnchor.MiddleLeft);
            Ui.Text(new Rect(r.x + 74, r.y, r.width - 74 - (tag.Length > 0 ? 48 : 8), r.height), main, 13,
                active ? Ui.Bright : Ui.TextC, true, TextAnchor.MiddleLeft);
            if (tag.Length > 0) Ui.Text(new Rect(r.xMax - 52, r.y, 44, r.height), tag.ToUpperInvariant(),
                11, hov ? Ui.Accent : Ui.Faint, true, TextAnchor.MiddleRight);
            // An invisible button over the whole row does the click test and paints nothing over
            // the text drawn above.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        string CamLabel()
        {
            // Original and any unlisted mode fall through to my view; POV names the followed
            // player when one is found and marks smoothing.
            return _camMode switch
            {
                CamMode.Free => "free cam",
                CamMode.Chase => "chase",
                CamMode.Drone => "drone",
                CamMode.Low => "low",
                CamMode.Flyby => "flyby",
                CamMode.Sweep => "sweep",
                CamMode.TopDown => "top down",
                CamMode.Static => "static",
                CamMode.Orbit => "orbit",
                CamMode.VictimCam => "victim cam",
                CamMode.Pov => CurrentOf(_povPlayer) is { } fp ? $"POV {fp.DisplayName}{(_smoothPov ? " (smooth)" : "")}" : "POV",
                _ => "my view",
            };
        }

        /// <summary>
        /// Formats seconds as minutes:seconds with hundredths in invariant culture, and negatives
        /// show as 0:00.00. 125.678 becomes 125.68, so m is 2 and the result is 2:05.68.
        /// </summary>
        internal static string Fmt(float t)
        {
            if (t < 0) t = 0;
            // Rounded to the hundredths shown first, so 59.996 gives 1:00.00 and not 0:60.00.
            t = Mathf.RoundToInt(t * 100f) / 100f;
            int m = (int)(t / 60);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00.00}", m, t - m * 60);
        }

        /// <summary>
        /// Handles to private fields of game types, looked up by name once when the class is first
        /// used.
        /// </summary>
        static readonly System.Reflection.FieldInfo F_SetupCameras = AccessTools.Field(typeof(PlayerSetup), "cameras");
        static readonly System.Reflection.FieldInfo F_LowMask = AccessTools.Field(typeof(PlayerSetup), "lowMask");
        static readonly System.Reflection.FieldInfo F_HighMask = AccessTools.Field(typeof(PlayerSetup), "highMask");
        static readonly System.Reflection.Assembly GameAsm = typeof(FirstPersonController).Assembly;

        /// <summary>
        /// Shader property and animator parameter ids are hashed once instead of on every call.
        /// </summary>
        static readonly int ToId = Shader.PropertyToID("_To");
        static readonly int InterpId = Shader.PropertyToID("_Interp");

        static readonly System.Reflection.FieldInfo F_FpcAnimator = AccessTools.Field(typeof(FirstPersonController), "animator");

        static readonly System.Reflection.FieldInfo[] F_SlideParts =
        {
            AccessTools.Field(typeof(FirstPersonController), "torso"),
            AccessTools.Field(typeof(FirstPersonController), "legLeft"),
            AccessTools.Field(typeof(FirstPersonController), "legRight"),
        };
        static readonly System.Reflection.FieldInfo F_DisableForMe = AccessTools.Field(
            typeof(PlayerSetup), "gameObjectsToDisableForMe");
        static readonly System.Reflection.FieldInfo F_FpArms = AccessTools.Field(typeof(PlayerSetup), "fpArms");
        static readonly int SlideParam = Animator.StringToHash("Slide");
        static readonly int GroundedParam = Animator.StringToHash("Grounded");

        enum Phase { Idle, Loading, Ready }

        /// <summary>
        /// Settings and progress of one offline render: Start to End in replay time at Speed, with
        /// Fps output frames each built from Sub samples or from a per-frame count in SubN. Plan
        /// fills FrameT with frame start times, and the sample helpers spread samples across
        /// Shutter of each frame's span.
        /// </summary>
        sealed class RenderJob
        {
            public float Start, End, Speed, Shutter;
            public int W, H, Fps, Sub, Frames;
            public string Preset;
            public int MaxSub, Frame, SubIndex;
            public RenderFormat Format;
            public FrameSink Sink;
            public DateTime Began;
            public string Root, Name;
            public SlowMo Ramp;
            public float[] FrameT;
            public int[] SubN;
            public long SubTotal, SubDone;
            public BlurWeighting Weighting;
            public long TUpdate, TLate, TGui, TCapture, TWall0, TWall1, TManual;
            public int ManualCount;
            public int SavedVSync, SavedTargetFps;
            public float WeightSum;
            public int Crf = -1;
            public bool Adaptive = true;

            /// <summary>
            /// Fractional frame of the current sample. With Sub 4 and Shutter 1, SubIndex 0 sits at
            /// Frame - 0.375 and SubIndex 3 at Frame + 0.375; a single sample sits on Frame.
            /// </summary>
            public float FramePos => Frame + (SubOf(Frame) > 1 ? ((SubIndex + 0.5f) / SubOf(Frame) - 0.5f) * Shutter : 0f);
            /// <summary>
            /// Replay seconds per output frame at base speed: 0.5 at 60 fps is 1/120 s.
            /// </summary>
            public float FrameStep => Speed / Fps;

            public float WeightOf(int frame, int sub)
            {
                // The enum's default weighting weighs all samples equally; any other value uses a
                // Gaussian over the sample's place in the frame.
                if (Weighting == default) return 1f;
                int n = SubOf(frame);
                // Maps the sample centre onto -1..1. With 4 samples, sub 0 gives x = -0.75 and a
                // weight of about 0.25, and sub 1 gives -0.25 and about 0.86.
                float x = (sub + 0.5f) / n * 2f - 1f;
                const float sigma = 0.45f;
                return Mathf.Exp(-0.5f * x * x / (sigma * sigma));
            }

            /// <summary>
            /// Base speed scaled by the slow-motion ramp at t, or left unscaled when there is no
            /// ramp.
            /// </summary>
            public float SpeedAt(float t) => Speed * (Ramp?.Factor(t) ?? 1f);

            /// <summary>
            /// Per-frame sample count when SubN covers the frame, else the common Sub.
            /// </summary>
            public int SubOf(int frame) => SubN == null || frame >= SubN.Length ? Sub : SubN[frame];

            /// <summary>
            /// Fills FrameT and Frames from PlanFrames using the range, speed, fps and ramp; it
            /// must run before TimeAt.
            /// </summary>
            public void Plan()
            {
                var plan = PlanFrames(Start, End, Speed, Fps, Ramp);
                FrameT = plan.Item1;
                Frames = plan.Item2;
            }

            /// <summary>
            /// Replay time of one sample: the frame's start plus a shutter share of the span to the
            /// next frame, centred on the start, so FrameT needs an entry at frame + 1. With t0 10,
            /// next 10.02, 4 samples and Shutter 0.5, sub 0 lands at 9.99625 and sub 3 at 10.00375;
            /// one sample returns t0.
            /// </summary>
            public float TimeAt(int frame, int sub)
            {
                float t0 = FrameT[frame];
                float span = FrameT[frame + 1] - t0;
                int n = SubOf(frame);
                return t0 + span * (n > 1 ? Shutter * ((sub + 0.5f) / n - 0.5f) : 0f);
            }
        }

        /// <summary>
        /// Speed ramp around a set of times in At: full Speed within Hold/2 of a point, easing back
        /// to 1 over Ease seconds beyond that.
        /// </summary>
        internal sealed class SlowMo
        {
            public float Speed, Hold, Ease;
            public List<float> At = new();

            public float Factor(float t)
            {
                float f = 1f;
                foreach (float at in At)
                {
                    float d = Mathf.Abs(t - at);
                    float half = Hold * 0.5f;
                    // Weight is 1 inside the hold, 0 past the ease and a smoothstep between: Hold
                    // 2, Ease 1, a point at 10 and t 11.5 give w 0.5.
                    float w = d <= half ? 1f : d >= half + Ease ? 0f : Mathf.SmoothStep(1f, 0f, (d - half) / Mathf.Max(0.001f, Ease));
                    // The lowest factor over all points wins, so overlapping ramps don't stack;
                    // with Speed 0.25 the example above gives 0.625. An empty At leaves 1.
                    f = Mathf.Min(f, Mathf.Lerp(1f, Speed, w));
                }
                return f;
            }

            /// <summary>
            /// Encodes the settings and every point, rounded to three decimals, into one string, so
            /// ramps with the same rounded values yield the same key.
            /// </summary>
            public string Key => string.Format("{0:0.###}/{1:0.###}/{2:0.###}/", Speed, Hold, Ease)
                                 + string.Join(",", At.Select(a => a.ToString("0.000")));
        }

        sealed class AudioPass
        {
            public RenderJob Job;
            public AudioTap Tap;
            public int Need, Wait;
            public bool Recording, Mapped;
            public float Began;
            public float Gain = 1f;
        }

        enum Drag { None, Scrub, In, Out, Range, Pan }

        internal enum Angle
        {
            Current, FirstPerson, Chase, Orbit, VictimPov,
            VictimCam,
            Drone, Low, Flyby, Sweep, TopDown, Static,
            None, ViewOnly,   // not in Angles; ViewOnly shares FirstPerson's file
        }

        static readonly Vector3[] VictimSpots =
        {
            new(0.8f, 0.45f, 2.6f), new(-0.8f, 0.45f, 2.6f),
            new(0.7f, 0.9f, 1.9f),  new(-0.7f, 0.9f, 1.9f),
            new(0.4f, 1.4f, 1.3f),
        };

        /// <summary>
        /// Values are explicit, with Original as 0, the enum's default; CamLabel gives its own name
        /// to every mode but Original.
        /// </summary>
        enum CamMode
        {
            Original = 0,
            Free = 1,
            Pov = 2,
            Chase = 3,
            Orbit = 4,
            VictimCam = 5,
            Drone = 6,
            Low = 7,
            Flyby = 8,
            Sweep = 9,
            TopDown = 10,
            Static = 11,
        }
    }
}
