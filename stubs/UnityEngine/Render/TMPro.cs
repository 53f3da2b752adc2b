// Stand-in for TextMeshPro's UI text components and assets (engine stand-in: state only; sizes come from the text's length).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

/// <summary>TMP's bit layout: horizontal alignment in the low byte, vertical in the next.</summary>
public enum TextAlignmentOptions { TopLeft = 0x101 }
public enum HorizontalAlignmentOptions { Center = 0x2 }
public enum FontStyles { Normal = 0 }

public abstract class TMP_Text : MaskableGraphic
{
    public string text = "";
    public TMP_FontAsset font;
    public float fontSize = 36f;
    public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    public FontStyles fontStyle;
    /// <summary>Left, top, right, bottom.</summary>
    public Vector4 margin;
    public TMP_SpriteAsset spriteAsset;
    public bool enableWordWrapping = true;

    /// <summary>Every character half an em wide, lines 1.2 em apart, plus the margins.</summary>
    public Vector2 GetPreferredValues(string text)
    {
        var lines = (text ?? "").Split('\n');
        int longest = 0;
        foreach (var l in lines) longest = Math.Max(longest, l.Length);
        return new Vector2(longest * fontSize * 0.5f + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
    }
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_SubMeshUI : MaskableGraphic { }

public class TMP_FontAsset : UnityEngine.Object
{
    public Font sourceFontFile;
}

public class TMP_SpriteAsset : UnityEngine.Object
{
    public List<TMP_SpriteCharacter> spriteCharacterTable = new();
}

public class TMP_SpriteCharacter
{
    public string name;
}
