/*
 * Immediate-mode GUI helpers drawn through IMGUI: a palette, a one-time font lookup, cached
 * GUIStyles, procedurally built slant and icon textures, and widgets such as buttons, segmented
 * tabs, chips, a stepped slider, a text field and a fill bar. Begin and End must bracket each
 * frame's drawing. Begin finds fonts, installs a scale matrix so layout runs in a virtual space,
 * clears the tooltip and swaps the cursor and selection colours. End draws whatever tooltip a
 * widget registered through Tip, then restores the saved colours and matrix. Widgets paint only on
 * Repaint events but report clicks through invisible GUI.Button hit areas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Font = UnityEngine.Font;

namespace Streplay;

/// <summary>
/// A hand-drawn GUI vocabulary: forest greens, the game's own font where it can be found,
/// slanted cut-corner buttons, and small slanted tabs over the panel edge. Drawn through IMGUI.
///
/// Every GUI.* call here batches into whatever IMGUI group is open when it's made.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Palette. Bg, Line and AccentSoft carry alpha below 1, so whatever is underneath shows
    /// through them.
    /// </summary>
    public static readonly Color Bg = new(0.035f, 0.055f, 0.045f, .96f);
    public static readonly Color Raised = new(0.085f, 0.125f, 0.105f, 1f);
    public static readonly Color RaisedHover = new(0.140f, 0.200f, 0.165f, 1f);
    public static readonly Color Line = new(0.730f, 0.950f, 0.750f, .10f);
    public static readonly Color TextC = new(0.900f, 0.960f, 0.860f);
    public static readonly Color Dim = new(0.600f, 0.700f, 0.600f);
    public static readonly Color Faint = new(0.400f, 0.480f, 0.420f);
    public static readonly Color Bright = new(0.996f, 1.000f, 0.870f);
    public static readonly Color Mint = new(0.733f, 0.953f, 0.753f);
    public static readonly Color Accent = new(0.914f, 1.000f, 0.569f);
    public static readonly Color AccentSoft = new(0.914f, 1.000f, 0.569f, .2f);
    public static readonly Color Kill = new(1.000f, 0.640f, 0.270f);
    public static readonly Color Death = new(0.550f, 0.630f, 0.560f);
    public static readonly Color Good = new(0.600f, 0.950f, 0.660f);
    public static readonly Color Warn = new(1.000f, 0.820f, 0.400f);
    public static readonly Color Danger = new(0.920f, 0.380f, 0.300f);
    public static readonly Color OnAccent = new(0.040f, 0.070f, 0.045f);
    public static readonly Color PrimaryBg = new(0.820f, 0.930f, 0.780f);

    /// <summary>
    /// Picks the fill and ink scheme that Button uses. NormalHover always looks hovered.
    /// </summary>
    public enum Kind { Normal, Accent, Primary, Ghost, Danger, NormalHover }

    /// <summary>How far a slanted edge leans, per unit of height.</summary>
    public const float SlantTan = 0.2126f;
    /// <summary>
    /// Horizontal padding that AutoW adds on each side, and also the width it allows for an icon.
    /// </summary>
    public const float PadX = 16f;
    /// <summary>
    /// Largest icon side in Button. It shrinks to the rect height minus 12 for short buttons.
    /// </summary>
    public const float IconSize = 16f;

    /// <summary>The game's own font when one is found; IMGUI needs a dynamic font, so a TMP asset's
    /// source file is used when that's where it lives. Falls back to an OS font.</summary>
    private static Font _font;
    /// <summary>
    /// True when the game's font was found. Styles then use FontStyle.Normal; the OS fallback is
    /// drawn italic, or bold italic when bold.
    /// </summary>
    private static bool _gameFont;

    /// <summary>The hovered control's description, drawn as a slanted flyout when <see cref="End"/> runs.</summary>
    private static string _tip;

    /// <summary>
    /// Set by Begin to at least 1, so the UI only scales up.
    /// </summary>
    public static float Scale = 1f;
    /// <summary>
    /// Size of the virtual canvas in scaled units. DrawTip keeps the flyout inside it.
    /// </summary>
    public static float W = 1920f, H = 1080f;
    private static Matrix4x4 _oldMatrix;
    /// <summary>
    /// Styles keyed by a hash that combines size, bold, anchor, wrap and the colour's hash.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> _styles = new();
    /// <summary>
    /// Slant styles keyed by cut width and lean, each holding its own generated texture.
    /// </summary>
    private static readonly Dictionary<int, GUIStyle> _slantStyles = new();

    /// <summary>
    /// Mint tint at a chosen alpha, used for the empty tracks of bars and sliders.
    /// </summary>
    public static Color Wash(float a) => new(0.75f, 0.95f, 0.78f, a);
    public static Color WithA(Color c, float a) => new(c.r, c.g, c.b, a);

    public static void Begin()
    {
        EnsureFonts();
        // Example: a 2560x1440 screen gives Scale 1.333, W 1920 and H 1080. A 1280x720 screen
        // keeps Scale 1, so W and H equal the real pixels.
        Scale = Mathf.Max(1f, Screen.height / 1080f);
        _oldMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1));
        W = Screen.width / Scale;
        H = Screen.height / Scale;
        // Cleared each frame, so a tip shows only if some control registers it again this frame.
        _tip = null;
        var s = GUI.skin;
        // Saved before overriding so End can restore the skin for other IMGUI code.
        _oldCursor = s.settings.cursorColor;
        _oldSelection = s.settings.selectionColor;
        s.settings.cursorColor = Accent;
        s.settings.selectionColor = WithA(Accent, .35f);
    }
    public static void End()
    {
        // The tip is drawn last so it sits over every control. It is drawn before the matrix is
        // restored, so it uses the same scaled coordinates.
        if (_tip != null) DrawTip();
        GUI.skin.settings.cursorColor = _oldCursor;
        GUI.skin.settings.selectionColor = _oldSelection;
        GUI.matrix = _oldMatrix;
    }

    private static Color _oldCursor, _oldSelection;

    /// <summary>Opens a folder in the file explorer, creating it first.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Application.OpenURL(new Uri(Path.GetFullPath(path)).AbsoluteUri);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not open {path}: {e.Message}"); }
    }

    // --- the game's font -----------------------------------------------------------

    private static void EnsureFonts()
    {
        // The lookup runs only once. After the OS fallback _font is also non-null, so later calls
        // return at once.
        if (_font != null) return;
        // Looks for a loaded dynamic font whose name contains the fragment, ignoring case.
        _font = Resources.FindObjectsOfTypeAll<Font>()
            .FirstOrDefault(f => f != null && f.dynamic && f.name.IndexOf("GOTHICBI", StringComparison.OrdinalIgnoreCase) >= 0);
        // IMGUI cannot draw a TMP asset itself, so a matching asset's source font is used, and
        // only when that font is dynamic.
        if (_font == null)
            foreach (var a in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (a != null && a.name.IndexOf("GOTHICBI", StringComparison.OrdinalIgnoreCase) >= 0
                    && a.sourceFontFile != null && a.sourceFontFile.dynamic)
                { _font = a.sourceFontFile; break; }
        // Recorded before the fallback, so _gameFont reflects only the game's font.
        _gameFont = _font != null;
        // Asks the OS for the first of these families it can supply, at size 14.
        if (_font == null) _font = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Segoe UI", "Arial" }, 14);
        Plugin.Log.LogDebug($"[ui] font: {_font.name}{(_gameFont ? " (the game's)" : "")}");

        // The text field style is built here because it needs the font. Field uses it without
        // checking, so Begin (or EnsureFonts) must have run first.
        _field = new GUIStyle
        {
            font = _font, fontSize = 13, padding = new RectOffset(10, 10, 4, 4),
            alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
            fontStyle = _gameFont ? FontStyle.Normal : FontStyle.Italic,
        };
        _field.normal.textColor = TextC;
        _field.focused.textColor = Bright;
        _field.hover.textColor = Bright;
    }

    public static GUIStyle Style(int size, Color color, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
    {
        // Size is multiplied by 397, bold sets bit 0, the anchor is shifted 8 bits, wrap adds
        // 4096, and the colour hash is multiplied by 31; all are XORed into one key.
        int key = (size * 397) ^ (bold ? 1 : 0) ^ ((int)anchor << 8) ^ (wrap ? 4096 : 0) ^ (color.GetHashCode() * 31);
        if (!_styles.TryGetValue(key, out var s))
        {
            EnsureFonts();
            var style = _gameFont ? FontStyle.Normal : (bold ? FontStyle.BoldAndItalic : FontStyle.Italic);
            // richText is off, so any markup in a label shows as literal text.
            s = new GUIStyle { font = _font, fontSize = size, fontStyle = style, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip, richText = false };
            s.normal.textColor = color;
            _styles[key] = s;
        }
        return s;
    }

    public static void Text(Rect r, string s, int size = 13, Color? color = null, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
        => GUI.Label(r, s, Style(size, color ?? TextC, bold, anchor, wrap));

    /// <summary>
    /// Measures with TextC only so the same cached style is reused; colour does not change width.
    /// </summary>
    public static float Measure(string s, int size = 13, bool bold = false)
        => Style(size, TextC, bold).CalcSize(new GUIContent(s)).x;

    /// <summary>A small bold uppercase section label.</summary>
    public static void Heading(Rect r, string s) => Text(r, s.ToUpperInvariant(), 12, Faint, true);

    // --- drawing ----------------------------------------------------------------------

    public static void Fill(Rect r, Color c, float radius = 0) { if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, 0, radius); }
    public static void Border(Rect r, Color c, float width = 1, float radius = 0) { if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, width, radius); }

    /// <summary>A rectangle with every corner cut at the same angle as the ends.</summary>
    public static void Slant(Rect r, Color c, float lean = SlantTan)
    {
        // Fully transparent colours skip all work.
        if (Event.current.type != EventType.Repaint || c.a <= 0) return;
        // The cut is the height times the lean, capped so the two ends never overlap. Example:
        // height 34 at the default lean gives 7.23, rounded to 7; a rect 9 wide caps it at 4.
        int cut = Mathf.Min(Mathf.RoundToInt(r.height * lean), Mathf.FloorToInt((r.width - 1) / 2));
        if (cut < 1) { var old = GUI.color; GUI.color = old * c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; return; }
        var bg = GUI.backgroundColor;
        GUI.backgroundColor = c;
        SlantStyle(cut, lean).Draw(r, GUIContent.none, false, false, false, false);
        GUI.backgroundColor = bg;
    }

    private static GUIStyle SlantStyle(int cut, float lean)
    {
        int key = (cut * 1000) + Mathf.RoundToInt(lean * 1000);
        // A hit is reused only while its texture still exists; if the texture has been destroyed,
        // it is rebuilt.
        if (_slantStyles.TryGetValue(key, out var s) && s.normal.background != null) return s;
        const int ppu = 64, aa = 4;
        // The width is the two ends plus a 64-pixel middle. The height is tall enough that the
        // edge keeps the lean at 4x resolution. Example: cut 7 at lean 0.2126 gives w 78 and h
        // 132.
        int w = 2 * cut + ppu, h = Mathf.Max(aa, Mathf.RoundToInt(cut / lean * aa));
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (int py = 0; py < h; py++)
            for (int px = 0; px < w; px++)
            {
                int hits = 0;
                for (int sy = 0; sy < aa; sy++) for (int sx = 0; sx < aa; sx++)
                    {
                        // Each pixel takes 4x4 samples. y maps the texture row onto 0..cut, so the
                        // left edge runs from x 0 on the bottom row to x cut on the top row, and
                        // the right edge runs parallel from w-cut to w. That makes a
                        // parallelogram.
                        float x = px + (sx + .5f) / aa, y = (py + (sy + .5f) / aa) / h * cut;
                        if (x >= y && x <= w - cut + y) hits++;
                    }
                // The share of samples that fall inside becomes the alpha, which antialiases the
                // slanted edges.
                t.SetPixel(px, py, new Color(1, 1, 1, hits / (float)(aa * aa)));
            }
        t.Apply();
        // Only horizontal borders are set, so the whole shape stretches vertically to the rect
        // height while the ends keep cut pixels of width.
        s = new GUIStyle { border = new RectOffset(cut, cut, 0, 0) };
        s.normal.background = t;
        _slantStyles[key] = s;
        return s;
    }

    /// <summary>
    /// A radius of half the square's side rounds it into a full circle.
    /// </summary>
    public static void Circle(Vector2 centre, float radius, Color c)
        => Fill(new Rect(centre.x - radius, centre.y - radius, radius * 2, radius * 2), c, radius);

    /// <summary>A panel: a drop shadow, a flat forest fill, a thin border, and a small accent tab
    /// stuck out of its top edge.</summary>
    public static void Panel(Rect r, float radius = 0)
    {
        // The shadow is offset by 3,4 and drawn first so the panel covers all but its lower-right
        // edge.
        Fill(new Rect(r.x + 3, r.y + 4, r.width, r.height), new Color(0, 0, 0, .35f));   // drop shadow
        Fill(r, Bg);
        Border(r, Line);
        // A lean of 1 gives 45-degree ends on this 4-pixel-tall tab.
        Slant(new Rect(r.x + 10, r.y - 2, 46, 4), Accent, 1);
    }

    /// <summary>
    /// Returns false while GUI is disabled, so disabled controls neither highlight nor set tips.
    /// </summary>
    public static bool Hover(Rect r) => GUI.enabled && r.Contains(Event.current.mousePosition);

    /// <summary>Paints a control's description in the shared flyout. Call after the control, same rect.</summary>
    public static void Tip(Rect r, string tip)
    {
        // Only a hovered control stores its text. If several overlap, the last one drawn this
        // frame wins.
        if (tip != null && Hover(r)) _tip = tip;
    }

    private static void DrawTip()
    {
        var m = Event.current.mousePosition;
        float w = Measure(_tip, 12) + 24;
        // The flyout sits 14 units right of and 20 below the pointer, clamped 6 units inside the
        // right edge of the virtual canvas. Its width is the text width plus 24.
        var r = new Rect(Mathf.Min(m.x + 14, W - w - 6), m.y + 20, w, 26);
        if (r.yMax > H - 4) r.y = m.y - 32;               // above the pointer near the bottom edge
        Slant(r, new Color(0.020f, 0.035f, 0.028f, .97f));
        Fill(new Rect(r.x + 4, r.yMax - 2, r.width - 8, 2), Accent);
        Text(new Rect(r.x + 12, r.y, r.width, r.height), _tip, 12, TextC);
    }

    /// <summary>A slanted tab (the button shape, stretched across its whole width).</summary>
    public static bool Button(Rect r, string label, bool on = false, Kind kind = Kind.Normal,
                              Texture icon = null, int size = 13, string tip = null)
    {
        bool h = Hover(r);
        bool held = h && Input.GetMouseButton(0);
        Color fill, ink;
        if (!GUI.enabled)
        {
            fill = new Color(.060f, .085f, .070f, 1); ink = Faint;
        }
        else switch (kind)
            {
                case Kind.Accent:
                    // Multiplying a Color by 0.85 also scales its alpha, so the next line resets
                    // alpha to 1.
                    fill = held ? Accent * .85f : h ? Color.Lerp(Accent, Bright, .2f) : Accent;
                    fill.a = 1; ink = OnAccent; break;
                case Kind.Primary:
                    fill = held ? Mint : h ? Accent : PrimaryBg; ink = OnAccent; break;
                case Kind.Danger:
                    fill = h ? new Color(.360f, .120f, .090f, 1) : Raised; ink = h ? Bright : new Color(1, .6f, .52f); break;
                case Kind.Ghost:
                    fill = h ? Raised : new Color(0, 0, 0, 0); ink = h ? Bright : Dim; break;
                case Kind.NormalHover:
                    fill = held ? new Color(.2f, .28f, .23f) : RaisedHover; ink = TextC; break;
                default:
                    // The on state takes priority over both held and hover.
                    fill = on ? PrimaryBg : held ? new Color(.2f, .28f, .23f) : h ? RaisedHover : Raised;
                    ink = on ? OnAccent : TextC; break;
            }
        Slant(r, fill);
        if (on && kind == Kind.Normal)
            Fill(new Rect(r.x + r.height * SlantTan * .5f + 4, r.yMax - 3, r.width - r.height * SlantTan - 8, 3), Accent);

        // Null and empty labels become "" so the length checks below are safe.
        string up = string.IsNullOrEmpty(label) ? "" : label.ToUpperInvariant();
        if (icon != null)
        {
            // Example: a 34-tall button gets a 16-unit icon, and a 24-tall one gets 12.
            float ds = Mathf.Min(IconSize, r.height - 12);
            float tw = up.Length == 0 ? 0 : Measure(up, size, true) + 8;
            // Centres the icon and text together. tw already includes the 8-unit gap between them.
            float x = r.x + (r.width - ds - tw) / 2;
            Icon(new Rect(x, r.y + (r.height - ds) / 2, ds, ds), icon, ink);
            if (tw > 0) Text(new Rect(x + ds + 8, r.y, tw + 4, r.height), up, size, ink, true);
        }
        else if (up.Length > 0)
            Text(r, up, size, ink, true, TextAnchor.MiddleCenter);
        Tip(r, tip);
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary>Every slanted tab needs a width that's the label's width plus what the slant costs:
    /// its ends encroach height*<see cref="SlantTan"/>.</summary>
    public static float AutoW(string label, Texture icon = null, float h = 34, int size = 13)
    {
        float tw = string.IsNullOrEmpty(label) ? 0 : Measure(label.ToUpperInvariant(), size, true);
        float iw = icon != null ? PadX + (tw > 0 ? 8 : 0) : 0;
        return Mathf.Ceil(tw + iw + 2 * PadX + h * SlantTan);
    }

    /// <summary>A row of tabs that share the width. Returns the selected index.</summary>
    public static int Segmented(Rect r, string[] labels, int selected, float[] weights = null, int size = 12)
    {
        const float gap = 3;
        // Each tab's natural width is its bold uppercase label, 11 units of padding on each side,
        // and the slant.
        var basis = labels.Select(l => Measure(l.ToUpperInvariant(), size, true) + 2 * 11f + r.height * SlantTan).ToArray();
        float need = basis.Sum(), free = r.width - gap * (labels.Length - 1);
        // Spare width is shared equally; a shortfall scales every tab by the same factor instead.
        // Only one applies at a time. Example: 300 wide with 3 tabs leaves 294 after gaps; natural
        // widths of 80, 90 and 100 get 8 extra each, while a total need of 350 shrinks each by
        // 0.84.
        float extra = Mathf.Max(0, free - need) / labels.Length, shrink = need > free ? free / need : 1;
        float x = r.x;
        int picked = selected;
        for (int i = 0; i < labels.Length; i++)
        {
            float w = basis[i] * shrink + extra;
            var b = new Rect(x, r.y, w, r.height);
            bool on = i == selected, h = Hover(b);
            Slant(b, on ? PrimaryBg : h ? RaisedHover : Raised);
            if (on) Fill(new Rect(b.x + b.height * SlantTan * .5f + 3, b.yMax - 3, b.width - b.height * SlantTan - 6, 3), Accent);
            Text(b, labels[i].ToUpperInvariant(), size, on ? OnAccent : h ? Bright : TextC, true, TextAnchor.MiddleCenter);
            // A click on any tab replaces the returned index. If nothing is clicked, the incoming
            // selection is returned.
            if (GUI.Button(b, GUIContent.none, GUIStyle.none)) picked = i;
            x += w + gap;
        }
        return picked;
    }

    /// <summary>A toggle chip: a tiny slanted tab with an indicator that lights when on.</summary>
    public static bool Chip(Rect r, string label, bool on, string tip = null)
    {
        bool h = Hover(r);
        Slant(r, on ? (h ? RaisedHover : new Color(.12f, .17f, .14f, 1)) : (h ? Raised : new Color(.05f, .075f, .06f, 1)));
        // The small indicator bar on the left turns Accent when on.
        Slant(new Rect(r.x + 6, r.y + 5, 6, r.height - 10), on ? Accent : new Color(.28f, .36f, .30f));
        Text(new Rect(r.x + 20, r.y, r.width - 24, r.height), label.ToUpperInvariant(), 11, on ? Bright : Faint, true);
        Tip(r, tip);
        return GUI.Button(r, GUIContent.none, GUIStyle.none);
    }

    /// <summary>A horizontal picker over discrete steps: a track and a lozenge at the selection.</summary>
    public static int Slider(Rect r, int index, int count, string tip = null)
    {
        // Frac maps a step to 0..1, or to 0 when there are fewer than two steps. At maps a mouse x
        // to the nearest step, clamped to the range; the width floor of 1 avoids dividing by zero.
        // Example: x 100, width 200, 5 steps, mouse at 160 gives 1.2, so step 1.
        float Frac(int i) => count > 1 ? i / (float)(count - 1) : 0;
        int At(float mx) => Mathf.Clamp(Mathf.RoundToInt((mx - r.x) / Mathf.Max(1, r.width) * (count - 1)), 0, count - 1);

        // IMGUI hands out control IDs by call order, so this slider keeps the same ID across
        // events only while the same controls are drawn in the same order.
        int id = GUIUtility.GetControlID(FocusType.Passive);
        var ev = Event.current;
        var track = new Rect(r.x, r.center.y - 3, r.width, 6);
        switch (ev.GetTypeForControl(id))
        {
            case EventType.MouseDown:
                if (ev.button == 0 && r.Contains(ev.mousePosition))
                { GUIUtility.hotControl = id; index = At(ev.mousePosition.x); ev.Use(); }
                break;
            case EventType.MouseDrag:
                if (GUIUtility.hotControl == id) { index = At(ev.mousePosition.x); ev.Use(); }
                break;
            case EventType.MouseUp:
                // Releases the capture only if this slider holds it.
                if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; ev.Use(); }
                break;
            case EventType.Repaint:
                bool held = GUIUtility.hotControl == id, h = Hover(r);
                Slant(track, Wash(.08f));
                float f = Frac(index);
                // The filled part is at least as wide as the track is tall, so it still shows as a
                // slanted nub at small fractions.
                if (f > 0) Slant(new Rect(track.x, track.y, Mathf.Max(track.height, track.width * f), track.height), WithA(Accent, (held || h) ? .9f : .7f));
                // The 14x22 thumb is centred on the selected step's position.
                Slant(new Rect(track.x + track.width * f - 7, r.center.y - 11, 14, 22), held ? Bright : (h ? Accent : PrimaryBg));
                break;
        }
        Tip(r, tip);
        // The possibly changed index is returned, and the caller must store it for the change to
        // stick.
        return index;
    }

    private static GUIStyle _field;

    public static string Field(Rect r, string value, int maxLength = 200)
    {
        Slant(r, new Color(.060f, .090f, .075f, 1));
        Fill(new Rect(r.x + r.height * SlantTan * .5f, r.yMax - 2, r.width - r.height * SlantTan, 2), Hover(r) ? Accent : Wash(.15f));
        // The text area is inset 4 units inside the slanted background. A null value is shown as
        // empty.
        return GUI.TextField(new Rect(r.x + 4, r.y, r.width - 8, r.height), value ?? "", maxLength, _field);
    }

    /// <summary>A fill bar: a faint slanted track, then the slanted fill.</summary>
    public static void Bar(Rect r, float fraction, Color c)
    {
        Slant(r, Wash(.08f));
        // Fractions are clamped to 0..1. At 0.001 or below only the track is drawn.
        if (fraction > .001f) Slant(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(fraction)), r.height), c);
    }

    /// <summary>An icon tinted in a single ink, scaled to fit.</summary>
    public static void Icon(Rect r, Texture icon, Color c)
    {
        if (Event.current.type != EventType.Repaint || icon == null) return;
        // ScaleToFit keeps the icon's aspect ratio, and the colour tints the white shape.
        GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true, 0, c, 0, 0);
    }

    /// <summary>Transport icons, 32px white shapes with antialiased alpha, drawn procedurally.</summary>
    public static Texture2D IconPlay, IconPause, IconStepBack, IconStepFwd, IconPrev, IconNext,
                            IconFlag, IconClose, IconFilm, IconDown, IconCheck;

    public static void EnsureIcons()
    {
        // The icons are built once; a non-null IconPlay means they all exist. Each shape is a
        // predicate over unit coordinates in which y grows downward, as in GUI space.
        if (IconPlay != null) return;
        IconPlay = Draw((x, y) => Tri(x, y, .30f, .85f));
        IconPause = Draw((x, y) => Box(x, y, .27f, .42f, .18f, .82f) || Box(x, y, .58f, .73f, .18f, .82f));
        IconStepFwd = Draw((x, y) => Tri(x, y, .22f, .68f) || Box(x, y, .70f, .80f, .2f, .8f));
        // Using 1 - x mirrors the forward shapes horizontally.
        IconStepBack = Draw((x, y) => Tri(1 - x, y, .22f, .68f) || Box(1 - x, y, .70f, .80f, .2f, .8f));
        IconNext = Draw((x, y) => Tri(x, y, .10f, .5f) || Tri(x, y, .5f, .9f));
        IconPrev = Draw((x, y) => Tri(1 - x, y, .10f, .5f) || Tri(1 - x, y, .5f, .9f));
        IconFlag = Draw((x, y) => Box(x, y, .20f, .30f, .1f, .92f) || (x >= .30f && x <= .85f && y >= .12f && y <= .55f && (x - .30f) <= (.55f - Mathf.Abs(y - .335f) * .6f)));
        // Two diagonal bands, each within 0.08 of a diagonal, limited to x between 0.22 and 0.78.
        IconClose = Draw((x, y) => Mathf.Abs(x - y) < .08f && x > .22f && x < .78f || Mathf.Abs(x - (1 - y)) < .08f && x > .22f && x < .78f);
        // Swapping the arguments turns the right-pointing triangle to point down.
        IconDown = Draw((x, y) => Tri(y, x, .30f, .75f));
        IconCheck = Draw((x, y) => Seg(x, y, .20f, .50f, .42f, .72f, .09f) || Seg(x, y, .42f, .72f, .82f, .28f, .09f));
        // A rectangle outline (the outer box minus the inner box) plus a small right-pointing
        // triangle in the middle.
        IconFilm = Draw((x, y) => Box(x, y, .10f, .90f, .20f, .80f) && !Box(x, y, .18f, .82f, .28f, .72f)
            || (Box(x, y, .38f, .66f, .36f, .64f) && Mathf.Abs(y - .5f) <= .14f * (1 - (x - .38f) / .28f)));
    }

    /// <summary>
    /// The bounds are inclusive on every side.
    /// </summary>
    private static bool Box(float x, float y, float x0, float x1, float y0, float y1) => x >= x0 && x <= x1 && y >= y0 && y <= y1;
    private static bool Seg(float x, float y, float ax, float ay, float bx, float by, float r)
    {
        var a = new Vector2(ax, ay); var b = new Vector2(bx, by); var p = new Vector2(x, y);
        // Projects the point onto segment a-b and clamps to its ends, so the test measures
        // distance to the segment, not to the infinite line.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, b - a) / (b - a).sqrMagnitude);
        return (p - (a + (b - a) * t)).magnitude <= r;
    }
    private static bool Tri(float x, float y, float x0, float x1)
    {
        // A right-pointing triangle with its base at x0 and its tip at x1. The half-height is 0.35
        // at the base and tapers to 0, centred on y 0.5.
        if (x < x0 || x > x1) return false;
        float k = (x - x0) / (x1 - x0);
        return Mathf.Abs(y - .5f) <= .35f * (1 - k);
    }

    private static Texture2D Draw(Func<float, float, bool> inside)
    {
        const int n = 32;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int hits = 0;
                for (int sy = 0; sy < 4; sy++) for (int sx = 0; sx < 4; sx++)
                    {
                        // Each texel takes 4x4 samples. v flips the row because texture row 0 is
                        // the bottom, which gives the predicates top-down coordinates.
                        float u = (x + (sx + .5f) / 4) / n, v = 1 - (y + (sy + .5f) / 4) / n;
                        if (inside(u, v)) hits++;
                    }
                // The alpha is the covered fraction of 16 samples, which antialiases the shape's
                // edges.
                t.SetPixel(x, y, new Color(1, 1, 1, hits / 16f));
            }
        t.Apply();
        return t;
    }
}
