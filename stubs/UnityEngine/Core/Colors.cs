// Engine stand-in for Unity's small value types: Color, Color32, ColorUtility, Rect, RectOffset, Bounds, LayerMask.
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Value types for colors, rectangles, bounds and layer masks. Color to Color32 clamps each channel
/// to 0..1 and rounds it to a byte.
/// </summary>
public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1) { }
    public static Color black => new(0, 0, 0, 1);
    public static Color clear => new(0, 0, 0, 0);
    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
    public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255);
    public override bool Equals(object o) => o is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class ColorUtility
{
    // "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".
    public static bool TryParseHtmlString(string s, out Color color)
    {
        color = new Color(0, 0, 0, 1);
        // Only '#' hex strings parse here; a name such as "red" gives false, unlike Unity, which
        // accepts named colors.
        if (s == null || s.Length < 4 || s[0] != '#' || !uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, null, out uint v)) return false;
        int n = s.Length - 1;
        if (n == 3 || n == 4)
        {
            if (n == 3) v = v << 4 | 0xF;
            float D(int sh) => ((v >> sh) & 0xF) * 17 / 255f;
            color = new Color(D(12), D(8), D(4), D(0));
            return true;
        }
        if (n != 6 && n != 8) return false;
        if (n == 6) v = v << 8 | 0xFF;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public Vector2 center => new(x + width / 2, y + height / 2);
    public Vector2 size => new(width, height);
    public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    public override string ToString() => $"(x:{Vector2.F(x)}, y:{Vector2.F(y)}, width:{Vector2.F(width)}, height:{Vector2.F(height)})";
}

public class RectOffset
{
    internal int left, right, top, bottom;
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public override string ToString() => $"Center: {center}, Extents: {extents}";
}

public struct LayerMask
{
    /// <summary>
    /// Unlike Unity's LayerMask, this stub has no implicit conversion to or from int.
    /// </summary>
    public int value { get; set; }
}
