// Stand-in for Unity's IMGUI styling: GUIStyle, GUIStyleState, GUIContent, GUISkin, GUISettings and their enums.
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
public enum FontStyle { Normal = 0, Italic = 2, BoldAndItalic = 3 }
public enum TextClipping { Clip = 1 }

public class GUIContent
{
    internal readonly string text;
    public GUIContent(string text) => this.text = text;
    public static GUIContent none { get; } = new("");
}

public class GUIStyleState
{
    public Color textColor = new(0f, 0f, 0f, 1f);
    public Texture2D background;
}

public class GUIStyle
{
    public Font font;
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public TextClipping clipping;
    public RectOffset padding = new(0, 0, 0, 0), border = new(0, 0, 0, 0);
    public bool wordWrap, richText;
    /// <summary>
    /// Readonly here, while Unity lets normal, hover and focused be reassigned.
    /// </summary>
    public readonly GUIStyleState normal = new(), hover = new(), focused = new();

    public static GUIStyle none { get; } = new();

    /// <summary>A plausible size: 0.55 x fontSize per character of the longest line, 1.3 x fontSize per line, plus padding.</summary>
    public Vector2 CalcSize(GUIContent content)
    {
        var text = content?.text ?? "";
        if (richText) text = StripTags(text);
        var lines = text.Split('\n');
        int longest = 0;
        foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
        float size = fontSize > 0 ? fontSize : 13;
        // Estimated from character counts, with 13 for a fontSize of 0, instead of Unity's
        // measurement with the font's glyphs.
        return new Vector2(longest * 0.55f * size + padding.left + padding.right, lines.Length * 1.3f * size + padding.top + padding.bottom);
    }

    /// <summary>Draws the content's text (recorded for HostScreen); the background is not rendered.</summary>
    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        => GUI.Record(position, content?.text);

    static readonly Regex Tags = new(@"</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
    internal static string StripTags(string s) => Tags.Replace(s, "");
}

public class GUISettings
{
    public Color cursorColor = new(1f, 1f, 1f, 1f);
    public Color selectionColor = new(0.24f, 0.49f, 0.91f, 1f);
}

public class GUISkin
{
    public GUISettings settings { get; } = new();
}
