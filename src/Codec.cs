/*
 * Groups related byte constants for the encoded data: the values in Rec, the argument type tags in
 * ArgTag, bit flags in SoundFlags, and the byte-backed UiKind enum, plus an animation layer
 * struct.
 */
using System.IO.Compression;

namespace Streplay;

internal static class Rec
{
    /// <summary>
    /// Values 1 to 14 are distinct and End takes 255, so each tag fits in one byte.
    /// </summary>
    public const byte ObjectInfo = 1, Frame = 2, Despawn = 3, Event = 4, Marker = 5, PlayerInfo = 6,
                      UiElement = 7, UiFrame = 8, UiString = 9, Sound = 10, AudioSrc = 11, AudioFrame = 12,
                      Cosmetics = 13, View = 14, End = 255;
}

internal struct AnimLayer
{
    public int Hash;
    public float Time;
    public float Weight;
}

/// <summary>
/// Event argument encoding.
/// </summary>
internal static class ArgTag
{
    public const byte Null = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vec3 = 5, Quat = 6, ObjRef = 7,
                      SceneRef = 8, Long = 9, Double = 10, UInt = 11, Byte = 12, Short = 13, UShort = 14,
                      ULong = 15, Color = 16, Vec2 = 17;
}

internal static class SoundFlags
{
    /// <summary>
    /// Each value is a distinct power of two, so flags combine with bitwise OR and are tested with
    /// AND.
    /// </summary>
    public const byte InRpc = 1, FromPlay = 2, Ddol = 4, ScenePath = 8;
}

internal enum UiKind : byte
{
    Graphic = 0,
    Text = 1,
    Group = 2,
}
