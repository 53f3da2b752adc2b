// Stand-in for BepInEx's KeyboardShortcut: a main key with modifiers, read from the engine stand-in's Input (loader stand-in).
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new(KeyCode.None);

    readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers ?? Array.Empty<KeyCode>();
    }

    public KeyCode MainKey { get; }

    /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
    public bool IsDown()
        => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (_modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);

    /// <summary>"F9", "LeftControl + F9"; "None" when empty. This is also the text in the .cfg file.</summary>
    public override string ToString()
        => MainKey == KeyCode.None ? "None" : string.Join(" + ", (_modifiers ?? Array.Empty<KeyCode>()).Append(MainKey));

    internal static KeyboardShortcut Parse(string text)
    {
        var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
        return keys[^1] == KeyCode.None ? Empty : new KeyboardShortcut(keys[^1], keys[..^1]);
    }
}
