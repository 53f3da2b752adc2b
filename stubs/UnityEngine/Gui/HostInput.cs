// Stand-in for the OS input devices: the host queues keys, mouse, wheel and typed text; the loop applies them per frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Input of the current frame: held keys and buttons (mouse buttons as Mouse0..6), keys pressed
    /// this frame, pointer (screen points, origin top-left), wheel, typed text and the frame's IMGUI events.</summary>
    internal static class InputState
    {
        internal static readonly HashSet<KeyCode> Held = new(), Pressed = new();
        internal static readonly List<Event> Events = new();
        internal static Vector2 Mouse = new(960f, 540f), Delta;
        internal static float Wheel;
        internal static string Typed;

        // Pending frames of host actions; index 0 runs at the next BeginFrame.
        static readonly List<List<Action>> Queue = new();
        static Vector2 _frameStart, _lastDownAt;
        static float _lastDownTime = -1f;
        static int _lastButton = -1, _clicks;

        /// <summary>Queues one step per frame; the first step shares the frame of the last step already queued.</summary>
        internal static void Enqueue(params Action[] steps)
        {
            if (Queue.Count == 0) Queue.Add(new List<Action>());
            Queue[^1].Add(steps[0]);
            for (int i = 1; i < steps.Length; i++) Queue.Add(new List<Action> { steps[i] });
        }

        internal static void BeginFrame()
        {
            _frameStart = Mouse;
            if (Queue.Count > 0)
            {
                var step = Queue[0];
                Queue.RemoveAt(0);
                foreach (var a in step) a();
            }
            Delta = new Vector2(Mouse.x - _frameStart.x, Mouse.y - _frameStart.y);
        }

        internal static void EndFrame()
        {
            Pressed.Clear();
            Events.Clear();
            Wheel = 0f;
            Typed = null;
            Delta = new Vector2(0f, 0f);
        }

        /// <summary>Hands the typed text to the focused text field, once.</summary>
        internal static string TakeTyped() { var t = Typed; Typed = null; return t; }

        internal static void KeyDown(KeyCode k)
        {
            if (!Held.Add(k)) return;
            Pressed.Add(k);
            if (k < KeyCode.Mouse0) Events.Add(NewEvent(EventType.KeyDown, 0, k));
        }

        internal static void KeyUp(KeyCode k) => Held.Remove(k);

        internal static void MoveTo(float x, float y)
        {
            if (x == Mouse.x && y == Mouse.y) return;
            Mouse = new Vector2(x, y);
            for (int b = 0; b < 7; b++)
                if (Held.Contains(KeyCode.Mouse0 + b)) { Events.Add(NewEvent(EventType.MouseDrag, b)); break; }
        }

        internal static void Press(int button, float x, float y)
        {
            MoveTo(x, y);
            // A press of the same button within 0.3 s and 4 points of the last one counts as a further click.
            float now = Time.unscaledTime, dx = Mouse.x - _lastDownAt.x, dy = Mouse.y - _lastDownAt.y;
            _clicks = button == _lastButton && now - _lastDownTime <= 0.3f && dx * dx + dy * dy <= 16f ? _clicks + 1 : 1;
            _lastButton = button; _lastDownTime = now; _lastDownAt = Mouse;
            Held.Add(KeyCode.Mouse0 + button);
            Pressed.Add(KeyCode.Mouse0 + button);
            Events.Add(NewEvent(EventType.MouseDown, button));
        }

        internal static void Release(int button, float x, float y)
        {
            MoveTo(x, y);
            if (Held.Remove(KeyCode.Mouse0 + button)) Events.Add(NewEvent(EventType.MouseUp, button));
        }

        internal static void Scroll(float x, float y, float delta)
        {
            MoveTo(x, y);
            Wheel += delta;
            var e = NewEvent(EventType.ScrollWheel, 0);
            e.delta = new Vector2(0f, delta);
            Events.Add(e);
        }

        static Event NewEvent(EventType type, int button, KeyCode key = KeyCode.None) => new Event(type)
        {
            button = button, keyCode = key, clickCount = type is EventType.MouseDown or EventType.MouseUp ? _clicks : 0,
            shift = Held.Contains(KeyCode.LeftShift) || Held.Contains(KeyCode.RightShift),
            control = Held.Contains(KeyCode.LeftControl) || Held.Contains(KeyCode.RightControl),
            alt = Held.Contains(KeyCode.LeftAlt) || Held.Contains(KeyCode.RightAlt),
        };
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Host-side input. Every call is queued: its first step runs in the frame of the last step already
    /// queued (the next frame when nothing is pending), a second step in the frame after.
    /// Coordinates are screen points, origin top-left (1920x1080).</summary>
    public static class HostInput
    {
        /// <summary>Key down now, up the next frame.</summary>
        public static void Tap(KeyCode key) => InputState.Enqueue(() => InputState.KeyDown(key), () => InputState.KeyUp(key));
        public static void Down(KeyCode key) => InputState.Enqueue(() => InputState.KeyDown(key));
        public static void Up(KeyCode key) => InputState.Enqueue(() => InputState.KeyUp(key));

        /// <summary>Button down at x,y now, up there the next frame (0 left, 1 right, 2 middle).</summary>
        public static void Click(int button, float x, float y)
            => InputState.Enqueue(() => InputState.Press(button, x, y), () => InputState.Release(button, x, y));
        public static void MouseDown(int button, float x, float y) => InputState.Enqueue(() => InputState.Press(button, x, y));
        public static void MouseUp(int button, float x, float y) => InputState.Enqueue(() => InputState.Release(button, x, y));
        /// <summary>Moves the pointer; with a button held this is a drag.</summary>
        public static void MoveMouse(float x, float y) => InputState.Enqueue(() => InputState.MoveTo(x, y));

        /// <summary>Wheel at x,y: delta in notches, positive scrolls down (Event.delta.y; Input.mouseScrollDelta.y is -delta).</summary>
        public static void Scroll(float x, float y, float delta) => InputState.Enqueue(() => InputState.Scroll(x, y, delta));

        /// <summary>Replaces the text of the focused IMGUI text field.</summary>
        public static void Type(string text) => InputState.Enqueue(() => InputState.Typed = text ?? "");
    }
}
