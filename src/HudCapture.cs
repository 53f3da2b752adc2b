using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Streplay;

/// <summary>Captures the HUD canvases (DDOL roots and the local player's root canvases)
/// as register/string/sample records.</summary>
internal sealed class HudCapture
{
    public const byte AnchorDdol = 0;
    public const byte AnchorLocalPlayer = 1;

    private sealed class Elem
    {
        public int Id;
        public UiKind Kind;
        public Component C;     // Graphic or CanvasGroup
        public UiState Last;
        public bool SeenThisFrame;
        /// True when the element sits under a Clone-named spawn container; it is then
        /// sampled in screen-normalised coordinates and compared with tight epsilons.
        public bool Dynamic;
    }
    /// One root canvas + which anchor it's tied to + the per-player root for relative paths.
    private sealed class Root { public Transform T; public byte Anchor; public Transform AnchorRoot; }
    private readonly Dictionary<Component, Elem> _elems = new();
    private readonly List<Elem> _visibleLast = new();
    private readonly Dictionary<Transform, Component[]> _comps = new();   // GetComponent cache, null-Unity-checked on read
    private readonly Dictionary<string, int> _strings = new();
    private readonly List<Root> _roots = new();
    private readonly HashSet<GameObject> _excluded = new();
    // Scratch for the per-frame changed-list; Clear() keeps capacity.
    private readonly List<(Elem e, UiState s)> _changes = new();
    private static readonly string[] ExcludedPauseFields =
        { "mainMenu", "pauseMenu", "optionsMenu", "firstInterface", "secondInterface", "voiceChatText" };
    private float _nextRootScan;
    private Transform _localRoot;

    //  0x07 hud_register [int]id [byte]anchor [str]path [byte]kind [bool]dynamic (+ image/text details when dynamic)
    //  0x08 hud_sample   [ushort]count { [int]id [UiState] }     UiState layout depends on `kind` from the register.
    //  0x09 hud_string   [int]id [str]text
    public void Reset()
    {
        _elems.Clear(); _visibleLast.Clear(); _comps.Clear(); _strings.Clear();
        _roots.Clear(); _nextRootScan = 0; _localRoot = null;  // re-scan next Sample so the freshly-created GameObjects are found
    }

    // Reused across Sample() calls; SetLength(0) resets Position to 0 but keeps capacity.
    private readonly MemoryStream _buf = new(4096);
    private BinaryWriter _bw;

    public void Sample(BinaryWriter output, NetworkObject localPlayer)
    {
        _bw ??= new BinaryWriter(_buf);
        _buf.SetLength(0);

        SampleInto(_bw, localPlayer);

        _bw.Flush();
        if (_buf.Length > 0)
            output.Write(_buf.GetBuffer(), 0, (int)_buf.Length);  // GetBuffer is capacity-long but Length is exact
    }

    private void SampleInto(BinaryWriter w, NetworkObject localPlayer)
    {
        // Root scan at most once a second unless the local player changed
        var localRoot = localPlayer != null ? localPlayer.transform : null;
        // The first call always scans because _nextRootScan starts at 0. After that, roots are
        // rescanned once a second, or at once when the local player's transform changes, so new
        // player canvases are not missed for up to a second.
        if (Time.unscaledTime >= _nextRootScan || localRoot != _localRoot)
        {
            _nextRootScan = Time.unscaledTime + 1f;
            _localRoot = localRoot;
            ScanRoots(localRoot);
        }

        // Only elements in _visibleLast can have SeenThisFrame set, because an element leaves that
        // list only in a frame where it was not seen. Clearing this list therefore resets every
        // flag.
        foreach (var e in _visibleLast) e.SeenThisFrame = false;
        _changes.Clear();
        foreach (var rt in _roots)
        {
            if (rt.T == null || !rt.T.gameObject.activeInHierarchy) continue;
            Walk(w, rt, rt.T);
        }
        // disappearances: anything we sent as visible last time that didn't show up this frame.
        for (var i = _visibleLast.Count - 1; i >= 0; i--)
        {
            var e = _visibleLast[i];
            if (e.SeenThisFrame) continue;
            var hidden = new UiState { Visible = false };
            if (!hidden.SameAs(e.Last))
            {
                e.Last = hidden;
                _changes.Add((e, hidden));
            }
            // A removed element is added back by Visit the next time it is walked while visible.
            _visibleLast.RemoveAt(i);
        }
        if (_changes.Count == 0) return;

        // Register and string records from this frame were already written into w during the walk.
        // They therefore come before the sample record that refers to their ids.
        w.Write(Rec.UiFrame);
        // The count field is a ushort, so at most 65535 changes are written per frame.
        var n = (ushort)Math.Min(_changes.Count, ushort.MaxValue);
        w.Write(n);
        for (var i = 0; i < n; i++)
        {
            w.Write(_changes[i].e.Id);
            _changes[i].s.Write(w, _changes[i].e.Kind);
        }
    }

    private void ScanRoots(Transform localRoot)
    {
        // Exclusions are rebuilt together with the roots, so a destroyed menu object is dropped at
        // the next scan.
        _roots.Clear(); _excluded.Clear();
        // Menus and voice chat UI are left out of the capture.
        var pm = PauseManager.Instance;
        if (pm != null)
        {
            foreach (var name in ExcludedPauseFields)
                if (AccessTools.Field(typeof(PauseManager), name)?.GetValue(pm) is GameObject go && go != null)
                    _excluded.Add(go);
        }
        if (VoiceChatUI.Instance != null) _excluded.Add(VoiceChatUI.Instance.gameObject);

        var ddol = Net.DdolScene();
        if (ddol.IsValid())
            foreach (var go in ddol.GetRootGameObjects())
                foreach (var c in go.GetComponentsInChildren<Canvas>(true))
                    if (c.isRootCanvas && c.renderMode != RenderMode.WorldSpace)
                        _roots.Add(new Root { T = c.transform, Anchor = AnchorDdol });

        if (localRoot != null)
            foreach (var c in localRoot.GetComponentsInChildren<Canvas>(true))
                if (c.isRootCanvas && c.renderMode != RenderMode.WorldSpace)
                    _roots.Add(new Root { T = c.transform, Anchor = AnchorLocalPlayer, AnchorRoot = localRoot });
    }

    // Single-pass: the component state lives on the node itself, so the walk is the capture.
    private void Walk(BinaryWriter w, Root root, Transform t)
    {
        // Only activeSelf is checked here. The root's activeInHierarchy was checked by the caller,
        // and inactive parents return before reaching their children.
        if (!t.gameObject.activeSelf) return;
        if (_excluded.Contains(t.gameObject)) return;
        if (!_comps.TryGetValue(t, out var cs)) _comps[t] = cs =
            new Component[] { t.GetComponent<Canvas>(), t.GetComponent<CanvasGroup>(), t.GetComponent<Graphic>() };
        // A disabled Canvas hides its whole subtree, so the subtree is not walked. Its elements
        // then get hidden records from the disappearance sweep.
        if (cs[0] is Canvas cv && cv != null && !cv.enabled) return;

        if (cs[1] is CanvasGroup cg && cg != null)
        {
            Visit(w, root, cg, UiKind.Group);
            // The group itself is still recorded, so its drop to zero alpha is captured. Its
            // children are skipped and reported as hidden.
            if (cg.alpha <= 0.001f) return;
        }
        if (cs[2] is Graphic g && g != null && g.enabled && g is not TMP_SubMeshUI)
            Visit(w, root, g, g is TMP_Text or Text ? UiKind.Text : UiKind.Graphic);

        var scale = t.localScale;
        // Children of a collapsed (near-zero X or Y scale) node are not drawn.
        if (t != root.T && (Mathf.Abs(scale.x) < 0.0001f || Mathf.Abs(scale.y) < 0.0001f)) return;
        for (var i = 0; i < t.childCount; i++) Walk(w, root, t.GetChild(i));
    }

    private void Visit(BinaryWriter w, Root root, Component c, UiKind kind)
    {
        if (!_elems.TryGetValue(c, out var e))
        {
            // Ids are dense from 0 and are never reused before Reset, because entries are never
            // removed from _elems.
            e = new Elem { Id = _elems.Count, Kind = kind, C = c,
                Dynamic = kind != UiKind.Group && IsSpawned(c.transform, root.T) };
            _elems[c] = e;
            w.Write(Rec.UiElement); w.Write(e.Id); w.Write(root.Anchor);
            // Local-player elements use a path relative to the player's root. That path does not
            // depend on where the player object sits in the scene.
            w.Write(root.Anchor == AnchorLocalPlayer
                ? Recorder.RelPath(root.AnchorRoot, c.transform)
                : Recorder.ScenePath(c.transform));
            w.Write((byte)kind);
            w.Write(e.Dynamic);
            // Image type + preserveAspect + font details, declared once at register
            // rather than in every sample. Dynamic elements only.
            if (e.Dynamic)
            {
                var img = c as Image;
                var tmp = c as TMP_Text;
                w.Write(img != null ? (byte)img.type : (byte)0);
                w.Write(img != null && img.preserveAspect);
                // An empty string is written when there is no TMP font.
                w.Write(tmp != null && tmp.font != null ? tmp.font.name : "");
                w.Write(tmp != null ? tmp.fontSize : 0f);
                w.Write(tmp != null ? (int)tmp.alignment : 0);
                w.Write(tmp != null ? (int)tmp.fontStyle : 0);
            }
        }
        var s = Capture(w, c, kind, e.Dynamic);
        // First time THIS frame for an element that was hidden: it must go into
        // _visibleLast, or the disappear-sweep never sees it.
        if (!e.SeenThisFrame && (e.Last == null || !e.Last.Visible)) _visibleLast.Add(e);
        e.SeenThisFrame = true;
        if (s.SameAs(e.Last, e.Dynamic)) return;
        e.Last = s;
        _changes.Add((e, s));
    }

    // Spawned = under a `(Clone)`-named GameObject between here and its root.
    private static bool IsSpawned(Transform t, Transform root)
    {
        for (var p = t; p != null && p != root; p = p.parent)
            if (p.name.EndsWith("(Clone)", StringComparison.Ordinal)) return true;
        return false;
    }

    private UiState Capture(BinaryWriter w, Component c, UiKind kind, bool dynamic)
    {
        var s = new UiState { Visible = true };
        if (kind == UiKind.Group) { s.Alpha = ((CanvasGroup)c).alpha; return s; }

        var g = (Graphic)c;
        s.Color = g.color;
        if (g is Image im)
        {
            // The sprite name crosses the wire once through the string table; after that only its id.
            s.Sprite = im.sprite != null ? StringId(w, im.sprite.name) : -1;
            // Non-filled images record 1, so a fillAmount that is not drawn never shows up as a
            // change.
            s.Fill = im.type == Image.Type.Filled ? im.fillAmount : 1f;
        }
        if (g is TMP_Text t) s.Text = t.text;
        else if (g is Text ut) s.Text = ut.text;

        var r = g.rectTransform;
        if (dynamic)
        {
            // World position and size normalised by the screen size.
            var p = r.TransformPoint(r.rect.center); var lossy = r.lossyScale;
            // Clamping to 1 avoids dividing by zero when the screen reports a zero size.
            float screenW = Mathf.Max(1, Screen.width), screenH = Mathf.Max(1, Screen.height);
            // For example, a centre at x=960 on a 1920-wide screen gives 0.5.
            s.Pos = new Vector2(p.x / screenW, p.y / screenH);
            s.Size = new Vector2(r.rect.width * lossy.x / screenW, r.rect.height * lossy.y / screenW);
            // Lossy scale is already folded into Size, so Scale is fixed at one.
            s.Scale = Vector3.one; s.RotZ = r.eulerAngles.z;
            return s;
        }
        s.Pos = r.anchoredPosition;
        s.Size = r.sizeDelta;
        s.Scale = r.localScale;
        s.RotZ = r.localEulerAngles.z;
        return s;
    }

    // String-table sender for hud_string (0x09). The id is assigned on first send;
    // the table is dropped by Reset.
    private int StringId(BinaryWriter w, string s)
    {
        // Strings live until Reset, and ids count up from 0 in the order they are first sent.
        if (_strings.TryGetValue(s, out var id)) return id;
        id = _strings.Count;
        _strings[s] = id;
        w.Write(Rec.UiString); w.Write(id); w.Write(s);
        return id;
    }
}
