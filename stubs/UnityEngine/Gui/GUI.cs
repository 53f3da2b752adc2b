// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility): controls take the frame's events; drawn texts are recorded.
using System.Collections.Generic;

namespace UnityEngine;

public static class GUI
{
    public static Matrix4x4 matrix { get; set; }
    public static Color color { get; set; }
    public static Color backgroundColor { get; set; }
    public static bool enabled { get; set; }
    public static int depth { get; set; }
    public static GUISkin skin => _skin ??= new GUISkin();
    static GUISkin _skin;

    // The innermost open group: its origin and clip rectangle in GUI space (before the matrix), and the outer ones.
    static Vector2 _offset;
    static Rect? _clip;
    static readonly Stack<(Vector2, Rect?)> Groups = new();

    /// <summary>Receives the texts drawn while GuiLoop runs the Repaint pass; null otherwise.</summary>
    internal static List<(string Text, Rect Rect)> Drawn;

    /// <summary>Fresh GUI state for one OnGUI call.</summary>
    internal static void Reset()
    {
        matrix = Matrix4x4.identity;
        color = backgroundColor = new Color(1f, 1f, 1f, 1f);
        enabled = true;
        _offset = new Vector2(0f, 0f);
        _clip = null;
        Groups.Clear();
    }

    public static void BeginGroup(Rect position)
    {
        Groups.Push((_offset, _clip));
        var r = new Rect(position.x + _offset.x, position.y + _offset.y, position.width, position.height);
        _clip = _clip is Rect c ? Intersect(c, r) : r;
        _offset = new Vector2(r.x, r.y);
    }

    public static void EndGroup()
    {
        if (Groups.Count > 0) (_offset, _clip) = Groups.Pop();
    }

    public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);

    /// <summary>True on the release of a press that started inside it, when released inside it.</summary>
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        var e = Event.current;
        switch (e.GetTypeForControl(id))
        {
            case EventType.MouseDown:
                if (Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                break;
            case EventType.MouseDrag:
                if (GUIUtility.hotControl == id) e.Use();
                break;
            case EventType.MouseUp:
                if (GUIUtility.hotControl != id) break;
                GUIUtility.hotControl = 0;
                e.Use();
                return Hit(position);
            case EventType.Repaint:
                style.Draw(position, content, false, false, false, false);
                break;
        }
        return false;
    }

    /// <summary>A click focuses the field; text typed by the host replaces the focused field's text.</summary>
    public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive);
        var e = Event.current;
        text ??= "";
        if (GUIUtility.keyboardControl == id && InputState.TakeTyped() is string typed) text = typed;
        if (maxLength >= 0 && text.Length > maxLength) text = text[..maxLength];
        if (e.GetTypeForControl(id) == EventType.MouseDown && Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
        Record(position, text);
        return text;
    }

    // No pixels are drawn.
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                   Color color, float borderWidth, float borderRadius) { }

    /// <summary>Keeps a text drawn in the Repaint pass with its visible rectangle in screen points.</summary>
    internal static void Record(Rect position, string text)
    {
        if (Drawn == null || string.IsNullOrEmpty(text) || color.a <= 0.001f || Event.current?.type != EventType.Repaint) return;
        if (ToScreen(position) is Rect r) Drawn.Add((text, r));
    }

    /// <summary>Whether the pointer of the current event is over the rect and inside the open groups.</summary>
    internal static bool Hit(Rect r)
    {
        var p = Event.current.mousePosition;
        return r.Contains(p) && (_clip is not Rect c || c.Contains(p + _offset));
    }

    /// <summary>Screen point (origin top-left) to the current GUI space.</summary>
    internal static Vector2 ToLocal(Vector2 p)
    {
        var q = matrix.inverse.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
        return new Vector2(q.x - _offset.x, q.y - _offset.y);
    }

    /// <summary>GUI rect to screen points after groups (offset and clip) and the matrix; null when clipped away.</summary>
    static Rect? ToScreen(Rect r)
    {
        r = new Rect(r.x + _offset.x, r.y + _offset.y, r.width, r.height);
        if (_clip is Rect c)
        {
            r = Intersect(c, r);
            if (r.width <= 0f || r.height <= 0f) return null;
        }
        var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
        var b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    static Rect Intersect(Rect a, Rect b)
    {
        float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
        return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
    }
}

public static class GUIUtility
{
    public static int hotControl { get; set; }
    public static int keyboardControl { get; set; }

    /// <summary>Set by GuiLoop to the calling behaviour's base before each OnGUI call, so ids are stable
    /// across the passes of a frame and distinct between behaviours.</summary>
    internal static int NextId;

    public static int GetControlID(FocusType focus) => ++NextId;
}
