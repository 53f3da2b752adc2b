// Engine stand-in for Unity's MonoBehaviour, messages by name, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;

    public bool useGUILayout { get; set; } = true;

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // The coroutine starts whatever state the owner is in, whereas Unity refuses to start one
        // on an inactive GameObject, logging an error and returning null.
        var co = new Coroutine { owner = this };
        co.stack.Push(routine);
        Engine.coroutines.Add(co);
        co.Advance();
        return co;
    }

    static readonly Dictionary<(Type, string, int), MethodInfo> messages = new();

    static MethodInfo FindMessage(Type type, string name, int argc)
    {
        lock (messages)
        {
            if (messages.TryGetValue((type, name, argc), out var m)) return m;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var c in t.GetMethods(flags))
                    if (c.Name == name && !c.IsGenericMethodDefinition && c.GetParameters().Length == argc) { m = c; break; }
            return messages[(type, name, argc)] = m;
        }
    }

    // Runs a message method by name (any visibility). Null when there is none or it threw
    // (the exception goes to the engine log); true for a void method; else what it returned.
    internal object CallMessage(string name, params object[] args)
    {
        var m = FindMessage(GetType(), name, args.Length);
        if (m == null) return null;
        try { return m.Invoke(this, args) ?? true; }
        catch (Exception e) { Engine.ReportException(e); return null; }
    }

    internal override void ResetState() { base.ResetState(); awoken = started = false; }
}

// A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.
public sealed class Coroutine
{
    internal MonoBehaviour owner;
    internal readonly Stack<IEnumerator> stack = new();
    internal object wait;
    internal int frame;
    internal bool done;

    internal Coroutine() { }

    internal void Advance()
    {
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Engine.ReportException(e); break; }
            if (!more) { stack.Pop(); continue; }
            if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
            wait = top.Current;
            frame = Time.frameCount;
            return;
        }
        done = true;
    }

    internal bool Ready(bool endOfFrame) => endOfFrame ? wait is WaitForEndOfFrame : wait switch
    {
        WaitForEndOfFrame => false,
        WaitForSecondsRealtime w => Time.realtimeSinceStartup >= w.until,
        AsyncOperation op => op.isDone,
        Coroutine c => c.done,
        _ => Time.frameCount > frame,
    };
}

public class AsyncOperation
{
    internal AsyncOperation() { }
    public bool isDone { get; internal set; }
}

public class WaitForSecondsRealtime
{
    internal readonly float until;
    public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
}

public sealed class WaitForEndOfFrame { }
