// Stand-in for Unity's Input and Cursor (legacy input manager), read from the host-driven InputState.
namespace UnityEngine;

public static class Input
{
    public static bool GetKey(KeyCode key) => InputState.Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => InputState.Pressed.Contains(key);
    public static bool GetMouseButton(int button) => InputState.Held.Contains(KeyCode.Mouse0 + button);

    /// <summary>"Mouse X"/"Mouse Y": this frame's pointer motion times the default sensitivity 0.1, y up.</summary>
    public static float GetAxisRaw(string axisName) => axisName switch
    {
        "Mouse X" => InputState.Delta.x * 0.1f,
        "Mouse Y" => -InputState.Delta.y * 0.1f,
        _ => 0f,
    };

    /// <summary>Pointer position in screen pixels, origin bottom-left.</summary>
    public static Vector3 mousePosition => new(InputState.Mouse.x, Screen.height - InputState.Mouse.y, 0f);

    /// <summary>Wheel notches this frame; y is positive when scrolling up (away from the user).</summary>
    public static Vector2 mouseScrollDelta => new(0f, -InputState.Wheel);
}

public enum CursorLockMode { None = 0, Locked = 1 }

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}
