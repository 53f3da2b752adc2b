// Stand-in for the engine's IMGUI pass (OnGUI with Layout, input and Repaint events) and, for the host, the screen's texts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    internal static class GuiLoop
    {
        sealed class Slot { public int IdBase, Depth; }

        static readonly Dictionary<Type, MethodInfo> Methods = new();
        static readonly ConditionalWeakTable<MonoBehaviour, Slot> Slots = new();
        static int _slots;

        /// <summary>One frame of OnGUI: Layout to each behaviour, then each input event of the frame until one
        /// uses it (lowest GUI.depth first), then Repaint (highest depth first, so the lowest is drawn on top).</summary>
        internal static void Run()
        {
            var draw = new List<(MonoBehaviour Mb, Slot S)>();
            foreach (var mb in Engine.LiveBehaviours())
                if (Find(mb.GetType()) != null)
                    draw.Add((mb, Slots.GetValue(mb, _ => new Slot { IdBase = ++_slots * 100000 })));
            draw = draw.OrderByDescending(d => d.S.Depth).ToList();

            foreach (var d in draw) if (d.Mb.useGUILayout) Call(d, new Event(EventType.Layout));
            foreach (var e in InputState.Events)
            {
                bool up = e.type == EventType.MouseUp;
                for (int i = draw.Count - 1; i >= 0 && e.type != EventType.Used; i--) Call(draw[i], e);
                // A release ends any drag, also one whose control is no longer drawn.
                if (up) GUIUtility.hotControl = 0;
            }
            var texts = new List<(string Text, Rect Rect)>();
            GUI.Drawn = texts;
            try { foreach (var d in draw) Call(d, new Event(EventType.Repaint)); }
            finally { GUI.Drawn = null; }
            HostScreen.Last = texts;
        }

        static void Call((MonoBehaviour Mb, Slot S) d, Event e)
        {
            if (!d.Mb.isActiveAndEnabled) return;
            Event.current = e;
            GUI.Reset();
            GUI.depth = d.S.Depth;
            GUIUtility.NextId = d.S.IdBase;
            d.Mb.CallMessage("OnGUI");
            d.S.Depth = GUI.depth;
            Event.current = null;
        }

        /// <summary>The OnGUI method of a behaviour type (any visibility, up the type chain), or null. The call itself
        /// goes through CallMessage, which reports exceptions to the engine log.</summary>
        static MethodInfo Find(Type t)
        {
            if (Methods.TryGetValue(t, out var m)) return m;
            for (var c = t; c != null && m == null && c != typeof(MonoBehaviour); c = c.BaseType)
                m = c.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                null, Type.EmptyTypes, null);
            return Methods[t] = m;
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>What the GUI showed: every text drawn in the last Repaint, with its visible rectangle in screen
    /// points (origin top-left, after GUI.matrix and groups: the space HostInput takes).</summary>
    public static class HostScreen
    {
        internal static List<(string Text, Rect Rect)> Last = new();

        public static IReadOnlyList<(string Text, Rect Rect)> Texts => Last;

        /// <summary>One line per text: "x,y wxh  text" (integers, rich-text tags stripped).</summary>
        public static string Print() => string.Join("\n", Last.Select(t =>
            $"{R(t.Rect.x)},{R(t.Rect.y)} {R(t.Rect.width)}x{R(t.Rect.height)}  {GUIStyle.StripTags(t.Text).Replace('\n', ' ')}"));

        static int R(float v) => (int)Math.Round(v);
    }
}
