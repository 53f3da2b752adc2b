// Stand-in for Unity's IMGUI Event, EventType and FocusType.
namespace UnityEngine;

public enum EventType
{
    MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
}

public enum FocusType { Passive = 2 }

public sealed class Event
{
    /// <summary>The event being processed; null outside OnGUI.</summary>
    public static Event current { get; internal set; }

    public EventType type;
    public int button, clickCount;
    public bool shift, control, alt;
    public KeyCode keyCode;
    public Vector2 delta;

    internal readonly Vector2 at;   // screen point, origin top-left, where the event happened

    internal Event(EventType type) { this.type = type; at = InputState.Mouse; }

    /// <summary>Pointer in the current GUI space: screen point through the inverse of GUI.matrix, minus the open groups.</summary>
    public Vector2 mousePosition => GUI.ToLocal(at);

    public void Use() => type = EventType.Used;

    /// <summary>Mouse and key events are Ignore while GUI is disabled, and mouse events too while another control is hot.</summary>
    public EventType GetTypeForControl(int controlID)
    {
        bool mouse = type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag;
        if (!GUI.enabled && (mouse || type is EventType.KeyDown or EventType.ScrollWheel)) return EventType.Ignore;
        if (mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID) return EventType.Ignore;
        return type;
    }
}
