using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Goodgulf.Graphics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Streplay
{
    // The HUD, drawn from the recording.
    //
    // Each recorded element is matched to the live one at the same place in the hierarchy, or
    // rebuilt under the root Canvas of the nearest ancestor still there when the game made it at
    // record time. While the replay is shown, every ancestor of a recorded element is switched on,
    // everything else the game draws in those canvases is hidden, and each element takes the state
    // the recording holds for the current frame. Hide puts the game's own HUD back as it was.
    internal sealed class HudReplay
    {
        // the HUD parts the settings can switch off, with the path pieces that identify them
        internal static readonly (string Key, string Label, string[] Strings)[] Parts =
        {
            ("Crosshair", "Crosshair", new[] { "---USER INTERFACE---/Crosshair" }),
            ("Hitmarkers", "Hitmarkers", new[] { "HitMarker" }),
            ("KillFeed", "Kill feed", new[] { "/LogsPosition/" }),
            ("Ammo", "Ammo", new[] { "/GUN_RIGHT", "/GUN_LEFT", "Ammo" }),
            ("Health", "Health", new[] { "/HealthDisplay/text", "Health" }),
            ("Speed", "Speed", new[] { "/Speedometer" }),
            ("FpsPing", "FPS / ping", new[] { "/HealthDisplay/fps", "/HealthDisplay/ping" }),
            ("RoundText", "Round text", new[] { "--START ROUND", "--END ROUND", "/START ROUND TEXT" }),
            ("Chat", "Text chat", new[] { "/ChatText/" }),
        };

        /// <summary>
        /// Captures the name in a TextMeshPro sprite tag, quoted or not, e.g. &lt;sprite
        /// name="x"&gt; gives x; the match is case-insensitive like the tag itself.
        /// </summary>
        private static readonly Regex SpriteName = new Regex("<sprite\\s+name\\s*=\\s*\"?([^\">]+)\"?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Every part is on by default except the text chat.
        /// </summary>
        internal static bool PartDefault(string key) { return key != "Chat"; }

        /// <summary>
        /// Returns the index into Parts of the part a path belongs to, or -1 when no part's strings
        /// occur in it; such an element is always drawn when recorded visible, whatever the
        /// settings say. Matching is ordinal and by substring, so the order of the tries decides
        /// overlaps.
        /// </summary>
        private static int PartOf(string path)
        {
            // The round text and FPS / ping are tried first: their paths also hold the broader
            // strings of other parts. The scope crosshair is not the crosshair part.
            foreach (int i in Enumerable.Range(0, Parts.Length)
                                        .OrderBy(k => Parts[k].Key == "RoundText" ? 0 : Parts[k].Key == "FpsPing" ? 1 : 2))
                foreach (string s in Parts[i].Strings)
                    if (path.IndexOf(s, StringComparison.Ordinal) >= 0 &&
                        !(i == 0 && path.Contains("ScopeCrosshair"))) return i;
            return -1;
        }

        public bool Shown { get; private set; }
        /// <summary>
        /// True only while the replay is shown and the canvas is one of the root canvases it took
        /// over.
        /// </summary>
        public bool UsesCanvas(Canvas c) { return Shown && _roots.Contains(c); }

        // For recordings before version 7: the frames at which kill feed lines appeared, so each
        // line can be moved up one step for every line that appeared after it.
        private readonly List<int> _logBirths = new List<int>();
        private const string LogPath = "/LogsPosition/LogPrefab(Clone)";
        /// <summary>
        /// Vertical distance, in canvas units, that an older kill feed line moves up for each line
        /// born after it: three later lines raise it by 105.
        /// </summary>
        private const float LogLineStep = 35f;

        /// <summary>
        /// Available only after Bind found or rebuilt at least one element.
        /// </summary>
        public bool Available { get { return _bound.Count > 0; } }

        // A recorded UI element, wrapped with its copy.
        private sealed class Bound
        {
            public UiElementInfo Info;
            public Component C;
            public Canvas RootCanvas;     // for sizing a rebuilt piece against the screen it sits on
            /// <summary>
            /// The text and box width the rebuilt text was last fitted for, so FitText runs again
            /// only when one of them changes.
            /// </summary>
            public string FitFor;
            public int Part = -1;
            public Vector2 LogPos;        // where a kill feed line first appeared
            /// <summary>
            /// The frame at which a kill feed line first became visible; -1 when it is not
            /// restacked.
            /// </summary>
            public int LogBirth = -1;
            public List<Transform> Collapsed;  // ancestors scaled to (nearly) nothing
            public List<UiElementInfo> Groups; // recorded group fades that apply to a rebuilt piece
        }
        private System.Collections.Generic.Dictionary<string, TMP_FontAsset> _fonts;
        private System.Collections.Generic.Dictionary<string, Sprite> _sprites;
        private ReplayData _data;
        private UnityEngine.Camera _renderCam;
        private static Vector4? _logTextMargin;
        private static bool _materialsLogged;
        private static bool _renderersListed;
        internal static bool ProbeOnRender;  // diagnostic logging of what is rendered
        private float _nextProbe;

        private readonly List<Bound> _bound = new List<Bound>();
        private readonly List<GameObject> _created = new List<GameObject>();
        private readonly List<GameObject> _activated = new List<GameObject>();
        private readonly List<Behaviour> _enabled = new List<Behaviour>();
        private readonly List<Graphic> _suppressed = new List<Graphic>();
        private sealed class Snap
        {
            public Component C; public bool Enabled; public float Alpha; public Color Color;
            public Sprite Sprite; public float Fill; public string Text; public TMP_SpriteAsset SpriteAsset;
            public Vector2 Pos, Size;
            public Vector3 Scale;
            public Quaternion Rot;
        }
        private readonly List<Snap> _snaps = new List<Snap>();
        private readonly List<(CanvasGroup g, float a)> _groupAlpha = new List<(CanvasGroup, float)>();
        private readonly List<(Transform t, Vector3 scale)> _expanded = new List<(Transform, Vector3)>();
        private readonly List<Canvas> _roots = new List<Canvas>();
        private HashSet<Component> _keep;
        private float _nextStrayCheck;

        /// <summary>
        /// Records the game's own state of each live element that the replay will overwrite, so
        /// Hide can put it back. Rebuilt pieces are skipped because they are destroyed rather than
        /// restored; a Snap is only kept for a canvas group or a graphic.
        /// </summary>
        void TakeSnapshots()
        {
            _snaps.Clear();
            foreach (var b in _bound)
            {
                if (b.C == null || b.Info.Dynamic) continue; // rebuilt pieces are the replay's own
                var s = new Snap { C = b.C };
                var cg = b.C as CanvasGroup;
                if (cg != null) { s.Alpha = cg.alpha; _snaps.Add(s); continue; }
                var g = b.C as Graphic;
                if (g == null) continue;
                s.Enabled = g.enabled; s.Color = g.color;
                if (g is Image img) { s.Sprite = img.sprite; s.Fill = img.fillAmount; }
                if (g is TMP_Text t) { s.Text = t.text; s.SpriteAsset = t.spriteAsset; }
                else if (g is Text txt) s.Text = txt.text;
                var rt = g.rectTransform;
                s.Pos = rt.anchoredPosition; s.Size = rt.sizeDelta;
                s.Scale = rt.localScale; s.Rot = rt.localRotation;
                _snaps.Add(s);
            }
        }

        /// <summary>
        /// Puts back each snapshot, ignoring components destroyed in the meantime. Each element is
        /// restored inside its own try so one failure leaves the others restored; the list is
        /// emptied afterwards so a second call does nothing.
        /// </summary>
        void RestoreSnapshots()
        {
            foreach (var s in _snaps)
            {
                try
                {
                    if (s.C == null) continue;
                    if (s.C is CanvasGroup cg) { cg.alpha = s.Alpha; continue; }
                    // Only canvas groups and graphics are snapshotted, so the cast holds for
                    // everything that is not a canvas group.
                    var g = (Graphic)s.C;
                    g.color = s.Color;
                    if (g is Image img) { img.sprite = s.Sprite; img.fillAmount = s.Fill; }
                    if (g is TMP_Text t)
                    {
                        t.spriteAsset = s.SpriteAsset;
                        if (t.text != s.Text) t.text = s.Text; // may rebuild the sub-meshes the game relies on
                    }
                    else if (g is Text txt) txt.text = s.Text;
                    var rt = g.rectTransform;
                    rt.anchoredPosition = s.Pos; rt.sizeDelta = s.Size;
                    rt.localScale = s.Scale; rt.localRotation = s.Rot;
                    // Enabled state goes last so the element comes back on only once its colour,
                    // text and layout are the game's again.
                    g.enabled = s.Enabled;
                }
                catch (Exception ex) { Plugin.Log.LogDebug("HUD restore: " + ex.Message); }
            }
            _snaps.Clear();
        }

        // Matches each recorded element to the live one, or rebuilds it where the game made it
        // at record time.
        public void Bind(ReplayData data, Transform localPlayer)
        {
            // A new recording may need different icons, so the sprite asset cache from the last
            // one is dropped.
            _spriteAssetFor.Clear();
            // Hide must run before Unbind: it restores the game's HUD while the bound list still
            // names what was changed.
            Hide();
            Unbind();
            _data = data;
            // An empty recording leaves nothing bound, so Available stays false and Show does
            // nothing.
            if (data.Ui.Count == 0) return;

            var ddol = Net.DdolScene();
            var ddolRoots = ddol.GetRootGameObjects();
            int missing = 0, rebuilt = 0;
            var missingSample = new List<string>();

            foreach (var el in data.Ui.Values)
            {
                // the pieces TextMeshPro generates for itself (one per font in use), which it
                // recreates on its own, and the voice chat indicators
                if (IsTmpSubMesh(el.Path) ||
                    el.Path.IndexOf("/VoiceChatIndicator/", StringComparison.Ordinal) >= 0 ||
                    el.Path.IndexOf("--PopupWriting--/VoiceText", StringComparison.Ordinal) >= 0)
                    continue;
                // groups inside instantiated prefabs are not bound; LinkGroups applies their
                // fades to the rebuilt pieces under them
                if (el.Kind == UiKind.Group && el.Path.IndexOf("(Clone)", StringComparison.Ordinal) >= 0)
                    continue;

                // an element the game instantiated at record time is rebuilt by the replay
                if (el.Dynamic)
                {
                    var pair = Create(el, localPlayer, ddolRoots);
                    // A rebuilt piece keeps the root canvas it was made under; Apply sizes it
                    // against that canvas's rect.
                    if (pair.c != null) { _bound.Add(new Bound { Info = el, C = pair.c, RootCanvas = pair.canvas }); rebuilt++; }
                    else missing++;
                    continue;
                }

                var t = Resolve(el.Anchor, el.Path, localPlayer, ddolRoots);
                Component c = null;
                if (t != null)
                {
                    if (el.Kind == UiKind.Group) c = t.GetComponent<CanvasGroup>();
                    else c = t.GetComponent<Graphic>();
                }
                // At most 60 missing paths are kept for the log, so a large recording does not
                // flood it.
                if (c == null) { missing++; if (missingSample.Count < 60) missingSample.Add(el.Path); continue; }
                _bound.Add(new Bound { Info = el, C = c });
            }

            // the settings part of each piece, and the recorded group fades of the rebuilt ones
            foreach (var b in _bound) b.Part = PartOf(b.Info.Path);
            LinkGroups(data);

            // Recordings before version 7 keep a kill feed line where it first appeared; it is
            // moved up one step for each line that appeared after it. The line's panel counts it.
            _logBirths.Clear();
            // Version 7 and later recordings hold the kill feed positions themselves; only older
            // ones are restacked here.
            if (data.Header.Version < 7)
                foreach (var b in _bound)
                {
                    if (b.Info.Dynamic && b.Info.Path.IndexOf(LogPath, StringComparison.Ordinal) >= 0)
                    {
                        var firstOn = b.Info.States.FindIndex(st => st.Visible);
                        // A line never shown in the recording gets no birth frame and is never
                        // moved.
                        if (firstOn < 0) continue;
                        b.LogBirth = b.Info.Frames[firstOn];
                        b.LogPos = b.Info.States[firstOn].Pos;
                        // Only the line's panel adds a birth, so a line with several pieces counts
                        // once when others are moved up.
                        if (b.Info.Kind == UiKind.Graphic && b.Info.Path.EndsWith("/LogsPosition/LogPrefab(Clone)/Panel (1)", StringComparison.Ordinal))
                            _logBirths.Add(b.LogBirth);
                    }
                }
            // Kept sorted by birth frame; LinesAfter only counts and does not depend on the order.
            _logBirths.Sort();

            Plugin.Log.LogDebug($"HUD: {_bound.Count} elements bound ({rebuilt} rebuilt)" + (missing > 0 ? $", {missing} not found" : "") +
                (_logBirths.Count > 0 ? $", {_logBirths.Count} kill feed lines restacked" : ""));
            if (missingSample.Count > 0)
                Plugin.Log.LogDebug("HUD not found: " + string.Join(" | ", missingSample.Distinct()));
        }

        /// <summary>
        /// Finds a recorded path in the live scene. Anchor 1 means the path is relative to the
        /// watched player, an empty path being the player itself; otherwise the first segment names
        /// a root object of the DontDestroyOnLoad scene and the rest is found under it. Several
        /// roots may share that name, so each is tried until one has the path.
        /// </summary>
        private static Transform Resolve(byte anchor, string path, Transform localPlayer, GameObject[] ddolRoots)
        {
            if (anchor == HudCapture.AnchorLocalPlayer) // anchored at the watched player
            {
                if (localPlayer == null) return null;
                return string.IsNullOrEmpty(path) ? localPlayer : localPlayer.Find(path);
            }
            int slash = path.IndexOf('/');
            string rootName = slash < 0 ? path : path.Substring(0, slash);
            foreach (var r in ddolRoots)
            {
                if (r.name != rootName) continue;
                Transform t = slash < 0 ? r.transform : r.transform.Find(path.Substring(slash + 1));
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// The text margin of the kill feed line prefab, taken from whichever source has it loaded.
        /// Only a found value is cached, so a call made before the prefab loads returns zero and
        /// the next call tries again.
        /// </summary>
        private static Vector4 LogTextMargin()
        {
            if (_logTextMargin.HasValue) return _logTextMargin.Value;
            GameObject line = MatchLogsOffline.Instance != null ? MatchLogsOffline.Instance.chatLinePrefab : null;
            if (line == null && MatchLogs.Instance != null) line = MatchLogs.Instance.chatLinePrefab;
            if (line == null)
                line = Resources.FindObjectsOfTypeAll<MatchChatLine>().Select(l => l.gameObject)
                                .FirstOrDefault(go => !go.scene.IsValid());
            var prefabLabel = line != null ? line.GetComponentInChildren<TMP_Text>(true) : null;
            if (prefabLabel == null) return Vector4.zero; // not loaded yet: contribute nothing this time
            _logTextMargin = prefabLabel.margin;
            Plugin.Log.LogDebug($"Kill feed text margin {prefabLabel.margin}");
            return prefabLabel.margin;
        }

        // A recorded element whose live copy is gone is rebuilt under the root Canvas of the
        // nearest ancestor still found in the live scene.
        private readonly Dictionary<string, TMP_SpriteAsset> _spriteAssetFor = new Dictionary<string, TMP_SpriteAsset>();

        /// <summary>
        /// Returns the new graphic and the root canvas it sits on, or (null, null) when no ancestor
        /// resolves or none is under a Canvas.
        /// </summary>
        private (Component c, Canvas canvas) Create(UiElementInfo el, Transform localPlayer, GameObject[] ddolRoots)
        {

            // Walk up the path until something resolvable turns up.
            string path = el.Path;
            Transform anchor = null;
            // The last segment is cut off before each try, so the element's own path is never
            // resolved here. A scene-anchored path stops when it runs out, since an empty path
            // names no root; a player-anchored one also tries the empty path, which is the player.
            while (anchor == null && path.Length > 0)
            {
                int slash = path.LastIndexOf('/');
                path = slash < 0 ? "" : path.Substring(0, slash);
                if (path.Length == 0 && el.Anchor != HudCapture.AnchorLocalPlayer) break;
                anchor = Resolve(el.Anchor, path, localPlayer, ddolRoots);
            }
            var host = anchor != null ? anchor.GetComponentInParent<Canvas>(true) : null;
            if (host == null) return (null, null);
            Canvas parentCanvas = host.rootCanvas;

            var go = new GameObject("Streplay " + el.Path.Substring(el.Path.LastIndexOf('/') + 1),
                                    typeof(RectTransform));
            go.transform.SetParent(parentCanvas.transform, false);
            go.transform.SetAsLastSibling(); // drawn above the game's own HUD on that canvas
            var rt = (RectTransform)go.transform;
            // Centre anchors and pivot make anchoredPosition an offset from the middle of the
            // canvas, which the position maths in Apply relies on.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            _created.Add(go);

            Graphic visual;
            if (el.Kind == UiKind.Text)
            {
                var t = go.AddComponent<TextMeshProUGUI>();
                var f = FindFont(el.Font);
                if (f != null) t.font = f;
                t.fontSize = el.FontSize;
                t.alignment = (TextAlignmentOptions)el.Alignment;
                t.fontStyle = (FontStyles)el.FontStyle;
                // kill feed lines are laid out with the prefab's text margin, which a freshly
                // created text does not have
                if (el.Path.IndexOf(LogPath, StringComparison.Ordinal) >= 0)
                    t.margin = LogTextMargin();
                visual = t;
            }
            else
            {
                var img = go.AddComponent<Image>();
                img.type = (Image.Type)el.ImageType;
                img.preserveAspect = el.PreserveAspect;
                visual = img;
            }
            // A rebuilt piece must not catch clicks meant for the game's own UI.
            visual.raycastTarget = false;
            visual.enabled = false; // drawn only between Show and Hide
            return (visual, parentCanvas);
        }

        private void Unbind()
        {
            foreach (var go in _created) if (go != null) UnityEngine.Object.Destroy(go);
            _created.Clear();
            _bound.Clear();
        }

        public void Dispose() { Hide(); Unbind(); }

        // Takes over the canvases of the recorded elements: their ancestors are switched on,
        // and everything else the game draws in them is hidden.
        public void Show()
        {
            // Shown is set first so a second call does nothing and Hide knows there is something
            // to undo.
            if (Shown || _bound.Count == 0) return;
            Shown = true;
            TakeSnapshots(); // before anything below touches the game's HUD
            // Both the live and the rebuilt elements are kept; everything else on the taken
            // canvases is hidden.
            var keep = new HashSet<Component>(_bound.Where(b => b.C != null).Select(b => b.C));
            _keep = keep;

            // switch on every ancestor of a recorded element, up to its root Canvas
            var roots = new HashSet<Canvas>();
            foreach (var b in _bound)
            {
                if (b.C == null) continue;
                for (var t = b.C.transform; t != null; t = t.parent)
                {
                    // Each object switched on here is remembered, so Hide switches off only those,
                    // in reverse.
                    if (!t.gameObject.activeSelf) { t.gameObject.SetActive(true); _activated.Add(t.gameObject); }
                    var c = t.GetComponent<Canvas>();
                    if (c == null) continue;
                    if (!c.enabled) { c.enabled = true; _enabled.Add(c); }
                    // The walk stops at the root canvas, so nothing above it is touched.
                    if (c.isRootCanvas) { roots.Add(c); break; }
                }
            }

            _roots.Clear();
            _roots.AddRange(roots);
            FindCollapsedParents(keep);
            // Run after the roots are known, since MoveToCamera works on them.
            if (_renderCam != null) MoveToCamera();

            // Everything else in those canvases is hidden, and the game's own groups are held at
            // full alpha so the recorded states alone decide what shows.
            foreach (var c in roots)
            {
                foreach (var g in c.GetComponentsInChildren<Graphic>(true))
                    if (g.enabled && !keep.Contains(g) && !(g is TMP_SubMeshUI))
                    { g.enabled = false; _suppressed.Add(g); }
                foreach (var cg in c.GetComponentsInChildren<CanvasGroup>(true))
                    if (!keep.Contains(cg)) _groupAlpha.Add((cg, cg.alpha));
            }
            // Only after every group is recorded at its old alpha.
            foreach (var a in _groupAlpha) if (a.g != null) a.g.alpha = 1f;
        }

        /// <summary>
        /// Undoes Show in the reverse order of the changes: camera, scales, group alphas, hidden
        /// graphics, then snapshots, then canvases and objects. Snapshots are restored before the
        /// switched-on objects are turned off, so no restored element is changed while it is
        /// inactive.
        /// </summary>
        public void Hide()
        {
            if (!Shown) return;
            Shown = false;
            _keep = null;
            RestoreFromCamera();
            _roots.Clear();
            foreach (var e in _expanded) if (e.t != null) e.t.localScale = e.scale;
            _expanded.Clear();
            foreach (var a in _groupAlpha) if (a.g != null) a.g.alpha = a.a;
            _groupAlpha.Clear();
            foreach (var g in _suppressed) if (g != null) g.enabled = true;
            _suppressed.Clear();
            RestoreSnapshots();
            foreach (var c in _enabled) if (c != null) c.enabled = false;
            _enabled.Clear();
            // Walked backwards so children are turned off before the ancestors switched on after
            // them.
            for (int i = _activated.Count - 1; i >= 0; i--)
                if (_activated[i] != null) _activated[i].SetActive(false);
            _activated.Clear();
        }

        // Finds the ancestors of each recorded element that are scaled to (nearly) nothing,
        // below its root Canvas. Recordings from version 7 on scale them back up when the
        // element is to be drawn; older ones keep the element hidden.
        void FindCollapsedParents(HashSet<Component> keep)
        {
            foreach (var b in _bound)
            {
                b.Collapsed = null;
                if (b.C == null || b.Info.Dynamic) continue;  // a rebuilt piece sits right under its root canvas
                for (var t = b.C.transform.parent; t != null; t = t.parent)
                {
                    // the walk stops at the root canvas
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null && canvas.isRootCanvas) break;
                    // an ancestor that is itself a recorded element gets its own recorded scale
                    var g = t.GetComponent<Graphic>();
                    if (g != null && keep.Contains(g)) continue;
                    Vector3 s = t.localScale;
                    // Below 0.05 on x or y counts as collapsed; a negative scale, which mirrors,
                    // is judged by its size.
                    if (Mathf.Abs(s.x) < 0.05f || Mathf.Abs(s.y) < 0.05f)
                        (b.Collapsed ?? (b.Collapsed = new List<Transform>())).Add(t);
                }
            }
            var holders = _bound.Where(b => b.Collapsed != null).ToList();
            if (holders.Count > 0)
                Plugin.Log.LogDebug($"HUD: {holders.Count} recorded elements sit in collapsed containers (" +
                    string.Join(", ", holders.SelectMany(b => b.Collapsed).Distinct().Take(4)
                                    .Select(t => $"{t.name} scale {t.localScale.x:0.###}")) +
                    ")" + (_data.Header.Version >= 7 ? "" : ", kept hidden"));
        }

        // Overlay canvases moved onto the render camera while the HUD is shown, with the
        // settings they had before, so that they appear in what that camera renders.
        private readonly List<(Canvas c, RenderMode mode, Camera cam, float distance, CanvasScaler s, bool scalerOn, float factor)> _moved =
            new List<(Canvas, RenderMode, Camera, float, CanvasScaler, bool, float)>();
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

        // The camera the replay renders through; the HUD canvases follow it while shown.
        public void SetRenderCamera(Camera cam)
        {
            // Setting the same camera again does nothing, so the canvases are not moved twice.
            if (cam == _renderCam) return;
            // The canvases are put back first so their settings come from the game, not from the
            // old camera.
            RestoreFromCamera();
            _renderCam = cam;
            if (cam != null && Shown) MoveToCamera();
        }

        // Diagnostic: logs every visible graphic under the centre of the rendered frame.
        internal void ProbeCentre(string when)
        {
            var recorded = new HashSet<Component>(_bound.Where(b => b.C != null).Select(b => b.C));
            foreach (var c in _roots)
            {
                if (c == null) continue;
                var cam = c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
                var p = (cam != null && cam.targetTexture != null)
                    ? new Vector2(cam.targetTexture.width, cam.targetTexture.height) / 2
                    : new Vector2(Screen.width, Screen.height) / 2; // the centre of the frame the
                                                                    // camera renders, not the player's window
                foreach (var g in c.GetComponentsInChildren<Graphic>(false))
                {
                    // Skips anything not drawn: disabled, culled, or (nearly) transparent through
                    // its own colour or its groups.
                    if (!g.enabled || g.canvasRenderer.cull || g.canvasRenderer.GetInheritedAlpha() <= 0.001f || g.color.a <= 0.001f) continue;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, p, cam)) continue;
                    var tex = g.mainTexture; var owner = g.canvas;
                    Plugin.Log.LogDebug($"[probe {when}] {Recorder.ScenePath(g.transform)} {g.GetType().Name} recorded={recorded.Contains(g)} " +
                        $"rect={g.rectTransform.rect.size} lossy={g.transform.lossyScale.x:0.####} " +
                        $"tex={(tex != null ? tex.name + " " + tex.width + "x" + tex.height : "-")} " +
                        $"canvas={(owner != null ? owner.name + " " + owner.renderMode + " order " + owner.sortingOrder : "-")}");
                }
            }
        }

        /// <summary>
        /// Turns each overlay root canvas into a camera canvas on the render camera, sized for the
        /// frame that camera renders. A render texture's size is used when there is one, otherwise
        /// the camera's pixel size.
        /// </summary>
        private void MoveToCamera()
        {
            if (ProbeOnRender) ProbeCentre("render");
            // once: the materials the recorded graphics render with, where they are not the default
            if (!_materialsLogged)
            {
                _materialsLogged = true;
                foreach (var b in _bound)
                    if (b.C is Graphic g && g != null)
                    {
                        var m = g.materialForRendering;
                        // The crosshair is always logged, whatever material it uses.
                        if ((m != null && m != Graphic.defaultGraphicMaterial) || b.Info.Path.IndexOf("rosshair", StringComparison.Ordinal) >= 0)
                        {
                            var img = g as Image;
                            Plugin.Log.LogDebug("[hud] " + b.Info.Path + ": material=" +
                                (m != null ? m.name : "null") + " shader=" + (m != null && m.shader != null ? m.shader.name : "null") + " sprite=" +
                                (img != null && img.sprite != null ? img.sprite.name + " tex=" + img.sprite.texture?.name + " rect=" + img.sprite.textureRect + " packed=" + img.sprite.packed : "-") + " " +
                                "type=" + (img != null ? img.type.ToString() : "-") + " size=" + g.rectTransform.rect.size);
                        }
                    }
            }
            var target = _renderCam.targetTexture;
            float w = target != null ? target.width : _renderCam.pixelWidth;
            float h = target != null ? target.height : _renderCam.pixelHeight;
            foreach (var c in _roots)
            {
                // Canvases already drawn by a camera are left as they are and are not put back.
                if (c == null || c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                var s = c.GetComponent<CanvasScaler>();
                // The old settings are saved before anything changes, so RestoreFromCamera can
                // undo each field.
                _moved.Add((c, c.renderMode, c.worldCamera, c.planeDistance, s, s != null && s.enabled, c.scaleFactor));
                // Taken before the scaler is switched off, since ScaleFor reads whether it is on.
                float factor = ScaleFor(c, s, w, h);
                if (s != null) s.enabled = false; // the scaler would overwrite the scale factor
                c.renderMode = RenderMode.ScreenSpaceCamera;
                c.worldCamera = _renderCam;
                // Places the canvas far from the camera so scene geometry is drawn in front of it
                // less often.
                c.planeDistance = 5000f;
                c.scaleFactor = factor;
                // 3D renderers inside the canvas were skipped by the overlay pass; they stay
                // hidden now that a camera draws the canvas
                foreach (var r in c.GetComponentsInChildren<Renderer>(false))
                    if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
            }
            if (!_renderersListed) // listed once
            {
                _renderersListed = true;
                var rs = _moved.SelectMany(m => m.c.GetComponentsInChildren<Renderer>(true)).ToList();
                Plugin.Log.LogDebug($"[render] 3D renderers in the HUD canvases ({rs.Count}): " +
                    string.Join(", ", rs.Take(12).Select(r => Recorder.ScenePath(r.transform) + " " + r.GetType().Name + " on=" + (r.enabled && r.gameObject.activeInHierarchy))));
            }
            if (_hiddenRenderers.Count > 0)
                Plugin.Log.LogDebug($"[render] hid {_hiddenRenderers.Count} 3D renderers inside the HUD canvases: " +
                    string.Join(", ", _hiddenRenderers.Take(6).Select(r => r.name + " (" + r.GetType().Name + ")")));
        }

        private void RestoreFromCamera()
        {
            foreach (var (c, mode, cam, distance, s, scalerOn, factor) in _moved)
            {
                if (c == null) continue;
                c.renderMode = mode; c.worldCamera = cam; c.planeDistance = distance; c.scaleFactor = factor;
                if (s != null) s.enabled = scalerOn;
            }
            _moved.Clear();
            foreach (var r in _hiddenRenderers) if (r != null) r.enabled = true;
            _hiddenRenderers.Clear();
        }

        /// <summary>
        /// The scale factor a canvas needs on a frame of w by h. Without a scaler that scales with
        /// screen size, the current factor is scaled by the ratio of frame to screen height: factor
        /// 1 on a 1080-high screen becomes 2 on a 2160-high frame. Otherwise the scaler's own rule
        /// is applied, e.g. reference 1920x1080 on 3840x2160 gives 2 in every mode.
        /// </summary>
        private static float ScaleFor(Canvas c, CanvasScaler s, float w, float h)
        {
            if (s == null || !s.enabled) return c.scaleFactor * h / Mathf.Max(1, Screen.height);
            if (s.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
                return c.scaleFactor * h / Mathf.Max(1, Screen.height);
            var r = s.referenceResolution;
            switch (s.screenMatchMode)
            {
                case CanvasScaler.ScreenMatchMode.Expand: return Mathf.Min(w / r.x, h / r.y);
                case CanvasScaler.ScreenMatchMode.Shrink: return Mathf.Max(w / r.x, h / r.y);
                default:
                    // Match width or height blends in log space: with ratios 2 and 1 and match
                    // 0.5, 2^(0.5) is about 1.41.
                    float lw = Mathf.Log(w / r.x, 2), lh = Mathf.Log(h / r.y, 2);
                    return Mathf.Pow(2, Mathf.Lerp(lw, lh, s.matchWidthOrHeight));
            }
        }

        /// <summary>
        /// Sets every bound element to its recorded state at the frame; does nothing unless shown.
        /// </summary>
        public void Apply(int frame)
        {
            if (!Shown) return;
            if (ProbeOnRender && _renderCam != null && Time.realtimeSinceStartup > _nextProbe)
            {
                // which one goes to the capture
                _nextProbe = Time.realtimeSinceStartup + 1f;
                foreach (var b in _bound)
                    if (b.C is Image im && im != null && b.Info.Path.IndexOf("/Crosshair", StringComparison.Ordinal) >= 0)
                    {
                        var s = im.sprite;
                        Plugin.Log.LogDebug($"[xhair] frame {frame} sprite={(s != null ? $"{s.name}#{s.GetInstanceID()} rect={s.rect} tex={s.texture?.name}" : "null")} " +
                            $"override={(im.overrideSprite != null ? im.overrideSprite.name + "#" + im.overrideSprite.GetInstanceID() : "-")} type={im.type} " +
                            $"size={im.rectTransform.rect.size} scale={im.rectTransform.localScale} mat={im.materialForRendering?.name} canvas={im.canvas?.renderMode}");
                    }
            }
            // Throttled to five checks a second; _keep is null after Hide, so nothing happens
            // then.
            SuppressStrays(false); // hides whatever the game just built on the holders it switched back on
            // each recorded element takes the state the recording holds for this frame
            foreach (var b in _bound)
            {
                var st = StateAt(b.Info, frame);
                // The state is looked up even for a destroyed component, but nothing is set on it.
                if (b.C == null) continue;
                if (b.Info.Kind == UiKind.Group)
                {
                    ((CanvasGroup)b.C).alpha = st != null && st.Visible ? st.Alpha : 0f;
                    continue;
                }
                var g = (Graphic)b.C;
                // Drawn only when recorded visible and, if it belongs to a settings part, that
                // part is switched on.
                bool want = st != null && st.Visible && (b.Part < 0 || Plugin.HudShow[b.Part].Value);
                // a piece inside containers scaled to nothing: recordings from version 7 on
                // scale those back up, older ones keep the piece hidden
                if (want && b.Collapsed != null)
                {
                    if (_data.Header.Version < 7) want = false;
                    else foreach (var p in b.Collapsed)
                        if (p != null && p.localScale != Vector3.one)
                        {
                            // Each raised scale is remembered; Hide puts it back. A scale already
                            // at one is not added again.
                            _expanded.Add((p, p.localScale));
                            p.localScale = Vector3.one;
                        }
                }
                // only touched when it changes
                if (g.enabled != want) g.enabled = want;
                if (!want) continue;
                // Safe from here on: want is false when st is null.
                Color col = st.Color;
                if (b.Groups != null)
                {
                    foreach (var gi in b.Groups)
                    {
                        var gs = StateAt(gi, frame);
                        // A linked group with no state yet, or hidden, makes the piece fully
                        // transparent.
                        col.a *= gs != null && gs.Visible ? gs.Alpha : 0f;
                    }
                    if (col.a <= 0.002f) { g.enabled = false; continue; } // faded out entirely
                }
                g.color = col;
                if (g is Image im)
                {
                    // A sprite index below 0, or one with no recorded name, leaves the sprite as
                    // it is.
                    if (st.Sprite >= 0 && _data.UiStrings.TryGetValue(st.Sprite, out var sn))
                    {
                        var s = FindSprite(sn);
                        if (s != null && im.sprite != s) im.sprite = s;
                    }
                    // The fill is applied only to filled images; for others it has no effect.
                    if (im.type == Image.Type.Filled) im.fillAmount = st.Fill;
                }
                if (st.Text != null)
                {
                    if (g is TMP_Text tmp)
                    {
                        // The sprite asset is chosen only when the text changes, since assigning
                        // text may rebuild the mesh.
                        if (tmp.text != st.Text)
                        {
                            // a text with icons needs a sprite asset that holds them
                            if (st.Text.IndexOf("<sprite", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                var sa = SpriteAssetFor(st.Text);
                                if (sa != null && tmp.spriteAsset != sa) tmp.spriteAsset = sa;
                            }
                            tmp.text = st.Text;
                        }
                    }
                    else if (g is Text txt && txt.text != st.Text) txt.text = st.Text;
                }
                var rt = g.rectTransform;
                if (b.Info.Dynamic)
                {
                    // Without a root canvas the screen size stands in for the canvas rect.
                    var root = b.RootCanvas != null ? ((RectTransform)b.RootCanvas.transform).rect
                                                    : new Rect(0, 0, Screen.width, Screen.height);
                    // A rebuilt piece is recorded relative to the screen. A kill feed line of an
                    // older recording stays where it first appeared and moves up one step for
                    // every line that appeared after it.
                    var p = b.LogBirth >= 0 ? b.LogPos : st.Pos;
                    // Recorded positions run 0 to 1 across the canvas, with 0.5 at its centre: x
                    // 0.75 on an 800-wide canvas is 200 right of centre. LinesAfter is 0 for
                    // pieces that are not restacked.
                    rt.anchoredPosition = new Vector2((p.x - 0.5f) * root.width, (p.y - 0.5f) * root.height + LogLineStep * LinesAfter(b.LogBirth, frame));
                    // Both size components are scaled by the width, so the recorded aspect holds
                    // on any canvas shape.
                    rt.sizeDelta = st.Size * root.width;
                    rt.localScale = Vector3.one;
                    rt.localRotation = Quaternion.Euler(0f, 0f, st.RotZ);
                    if (g is TMP_Text fit) FitText(b, fit);
                }
                else
                {
                    rt.anchoredPosition = st.Pos;
                    rt.sizeDelta = st.Size;
                    rt.localScale = st.Scale;
                    var e = rt.localEulerAngles;
                    // Only the recorded rotation about z is applied; x and y keep the game's own.
                    rt.localEulerAngles = new Vector3(e.x, e.y, st.RotZ);
                }
            }
        }

        // Re-fits a rebuilt text to the width of its box: centred, on one line, its recorded
        // font size scaled within limits. Redone only when the text or the width changes.
        private static void FitText(Bound b, TMP_Text t)
        {
            float width = t.rectTransform.rect.width;
            string key = t.text + "|" + width.ToString("0.0");
            // A box narrower than one unit is not fitted and the key is not stored, so it is tried
            // again once it has a width.
            if (b.FitFor == key || width < 1f) return;
            b.FitFor = key;
            // Clears the horizontal bits of the alignment and sets them to centre, leaving the
            // vertical ones.
            t.alignment = (t.alignment & (TextAlignmentOptions)~0xFF) | (TextAlignmentOptions)HorizontalAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.fontSize = b.Info.FontSize;
            float preferred = t.GetPreferredValues(t.text).x;
            if (preferred > 1f)
                t.fontSize = b.Info.FontSize * Mathf.Clamp(width / preferred * 0.97f, 0.8f, 1.15f);
        }

        // how many kill feed lines appeared after this one, up to the frame
        private int LinesAfter(int birth, int frame)
        {
            // A line with no birth is never moved.
            if (birth < 0) return 0;
            int n = 0;
            // A line born on the same frame does not count; a later one counts from its own birth
            // frame on.
            foreach (var b in _logBirths) if (b > birth && b <= frame) n++;
            return n;
        }
        // The state in effect at a frame: the last recorded frame at or before it
        private static UiState StateAt(UiElementInfo el, int frame)
        {
            var f = el.Frames;
            int lo = 0, hi = f.Count - 1, best = -1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (f[m] <= frame) { best = m; lo = m + 1; } else hi = m - 1; }
            return best < 0 ? null : el.States[best];
        }

        // Mods that add kill feed icons load them through an IconLoader type; its EnsureLoaded
        // is run by hand when no loaded sprite asset has the icons a line asks for.
        private static void LoadIconMods()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The replay's own assembly is skipped.
                if (a == typeof(HudReplay).Assembly) continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t.Name != "IconLoader") continue;
                    // Only a static EnsureLoaded with no parameters is called.
                    var load = t.GetMethod("EnsureLoaded", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (load == null) continue;
                    try { load.Invoke(null, null); Plugin.Log.LogDebug("[hud] loaded kill feed icons from " + a.GetName().Name); }
                    catch (Exception e) { Plugin.Log.LogWarning("[hud] " + a.GetName().Name + " could not load its icons: " + (e.InnerException ?? e).Message); }
                }
            }
        }

        TMP_SpriteAsset SpriteAssetFor(string text)
        {
            // The loaded sprite asset holding most of the named icons, searched once per set of names.
            var names = SpriteName.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value.Trim()).Distinct().ToList();
            if (names.Count == 0) return null;
            string key = string.Join("|", names);
            if (_spriteAssetFor.TryGetValue(key, out var cached)) return cached;
            TMP_SpriteAsset best = null;
            int bestCount = 0;
            // searched again after the icon mods have been asked to load theirs
            void Scan()
            {
                foreach (var a in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
                    if (a != null && a.spriteCharacterTable != null)
                    {
                        var held = new HashSet<string>(a.spriteCharacterTable.Where(i => i != null && i.name != null).Select(j => j.name), StringComparer.OrdinalIgnoreCase);
                        int n = names.Count(held.Contains);
                        // Only a strictly higher count replaces the best, so the first asset found
                        // wins a tie; an asset holding none of the names is never chosen.
                        if (n > bestCount) { best = a; bestCount = n; }
                    }
            }
            Scan();
            // Icon mods are asked at most once per process, however many texts miss.
            if (best == null && !_askedIconMods) { _askedIconMods = true; LoadIconMods(); Scan(); }
            // A miss is stored as null, so the same set of names is not searched or warned about
            // again.
            _spriteAssetFor[key] = best; // a miss is remembered too
            if (best != null) Plugin.Log.LogDebug($"[hud] kill feed icons from sprite asset '{best.name}' ({bestCount}/{names.Count} of {key})");
            else Plugin.Log.LogWarning("[hud] no loaded sprite asset has the icons " + key);
            return best;
        }
        private static bool _askedIconMods;

        // A rebuilt piece follows the fades of the recorded groups inside instantiated prefabs
        // that sit at or above it and were recorded before it, the latest one for each path.
        private void LinkGroups(ReplayData data)
        {
            var groups = data.Ui.Values
                .Where(e => e.Kind == UiKind.Group && e.Path.IndexOf("(Clone)", StringComparison.Ordinal) >= 0)
                .OrderBy(e => e.Id).ToList();
            if (groups.Count == 0) return;
            int linked = 0;
            foreach (var b in _bound)
            {
                if (!b.Info.Dynamic || b.Info.Kind == UiKind.Group) continue;
                var byPath = new Dictionary<string, UiElementInfo>();
                foreach (var g in groups)
                {
                    if (g.Id >= b.Info.Id) break;
                    // The path must match whole segments: a group at A/B applies to A/B/C but not
                    // to A/BC.
                    if (b.Info.Path == g.Path || b.Info.Path.StartsWith(g.Path + "/", StringComparison.Ordinal))
                        byPath[g.Path] = g;
                }
                if (byPath.Count == 0) continue;
                b.Groups = byPath.Values.ToList();
                linked++;
            }
            if (linked > 0) Plugin.Log.LogDebug($"HUD: {linked} rebuilt pieces follow their recorded group fades");
        }

        private void SuppressStrays(bool now)
        {
            // A true argument skips the throttle; it still does nothing once Hide has cleared
            // _keep.
            if (_keep == null || !now && Time.realtimeSinceStartup < _nextStrayCheck) return;
            _nextStrayCheck = Time.realtimeSinceStartup + 0.2f;
            int n = 0; string sample = null;
            foreach (var c in _roots)
            {
                if (c == null) continue;
                // Only active graphics are checked, since inactive ones are not drawn anyway.
                foreach (var g in c.GetComponentsInChildren<Graphic>(false))
                    if (g.enabled && !_keep.Contains(g) && !(g is TMP_SubMeshUI))
                    {
                        g.enabled = false; _suppressed.Add(g);
                        if (n++ == 0) sample = g.name;
                    }
            }
            if (n > 0 && !now) Plugin.Log.LogDebug($"[hud] hid {n} piece(s) of UI the game showed during the replay (e.g. {sample})");
        }

        // the pieces TextMeshPro generates for itself (one per font in use), which it
        // recreates on its own
        internal static bool IsTmpSubMesh(string path) { return path.StartsWith("TMP UI SubObject", StringComparison.Ordinal) || path.IndexOf("/TMP UI SubObject", StringComparison.Ordinal) >= 0 || path.StartsWith("TMP SubMesh", StringComparison.Ordinal) || path.IndexOf("/TMP SubMesh", StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// The font cache is filled on first use and never refreshed, so fonts loaded later are not
        /// found.
        /// </summary>
        private TMP_FontAsset FindFont(string name)
        {
            // the first loaded font asset of each name
            if (string.IsNullOrEmpty(name)) return null;
            if (_fonts == null)
            {
                _fonts = new System.Collections.Generic.Dictionary<string, TMP_FontAsset>();
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (f != null && !_fonts.ContainsKey(f.name))
                        _fonts[f.name] = f;
            }
            return _fonts.TryGetValue(name, out var fa) ? fa : null;
        }

        /// <summary>
        /// Like fonts, sprites are cached by name on first use; the first loaded sprite of each
        /// name wins.
        /// </summary>
        private Sprite FindSprite(string name)
        {
            if (_sprites == null)
            {
                _sprites = new System.Collections.Generic.Dictionary<string, Sprite>();
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && !_sprites.ContainsKey(s.name)) _sprites[s.name] = s;
            }
            return _sprites.TryGetValue(name, out var sp) ? sp : null;
        }

    }
}
