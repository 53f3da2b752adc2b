// Engine stand-in's host API and frame loop (UnityEngine.StandIn: Engine, Assets); not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn;

public static class Engine
{
    public const float Step = 1f / 60f;

    public static readonly List<string> OpenedUrls = new();

    // (level, message): "Error" for exceptions thrown by messages and coroutines and for unknown scene loads.
    public static event Action<string, string> Log;

    internal static int nextId;
    internal static readonly List<Object> registry = new();
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Coroutine> coroutines = new();
    internal static readonly HashSet<Object> pendingDestroy = new(ReferenceEqualityComparer.Instance);
    internal static readonly List<SceneData> scenes = new();
    internal static readonly Dictionary<string, Action> builders = new();
    static readonly List<(string, AsyncOperation)> pendingLoads = new();
    internal static SceneData ddol = new("DontDestroyOnLoad"), active;
    static bool anyDestroyed;

    static Engine() => scenes.Add(ddol);

    public static void Boot()
    {
        nextId = 0;
        registry.Clear(); behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear();
        scenes.Clear(); builders.Clear(); pendingLoads.Clear(); OpenedUrls.Clear(); PlayerPrefs.values.Clear();
        scenes.Add(ddol = new SceneData("DontDestroyOnLoad"));
        active = null;
        SceneManager.Clear();
        Time.Reset();
        Screen.w = 1920; Screen.h = 1080;
    }

    public static void RegisterScene(string name, Action build) => builders[name] = build;

    public static void RunFrames(int n) { for (int i = 0; i < n; i++) Frame(); }

    public static void Quit()
    {
        foreach (var b in LiveBehaviours()) b.CallMessage("OnApplicationQuit");
    }

    public static void Frame()
    {
        Time.Advance();
        Hook(InputState.BeginFrame);
        foreach (var b in LiveBehaviours())
            if (!b.started && b.onState && !b.destroyed)
            {
                b.started = true;
                if (b.CallMessage("Start") is System.Collections.IEnumerator e) b.StartCoroutine(e);
            }
        Broadcast("Update");
        RunCoroutines(false);
        Hook(() => Animator.UpdateAll(Time.deltaTime));
        Broadcast("LateUpdate");
        Hook(Camera.RenderAll);
        Hook(GuiLoop.Run);
        RunCoroutines(true);
        Hook(() => AudioListener.ProcessAudio(Time.unscaledDeltaTime));
        // Queued destroys take effect here, after cameras render and audio runs. Unity instead
        // finishes them after the Update loop and before rendering, so here an object destroyed in
        // Update is still present during this frame's rendering.
        DestroyPending();
        LoadPending();
        Hook(InputState.EndFrame);
    }

    // Enabled behaviours on objects active in a live scene, in creation order.
    internal static List<MonoBehaviour> LiveBehaviours() => behaviours.Where(b => b.onState && !b.destroyed).ToList();

    internal static void ReportException(Exception e)
    {
        if (e is TargetInvocationException { InnerException: { } inner }) e = inner;
        Write("Error", e.ToString());
    }

    internal static void Write(string level, string message)
    {
        var log = Log;
        if (log != null) log(level, message);
        else Console.Error.WriteLine($"[{level}] {message}");
    }

    static void Hook(Action a)
    {
        try { a(); } catch (Exception e) { ReportException(e); }
    }

    static void Broadcast(string message)
    {
        foreach (var b in behaviours.ToArray())
            if (b.onState && b.started && !b.destroyed) b.CallMessage(message);
    }

    static void RunCoroutines(bool endOfFrame)
    {
        foreach (var co in coroutines.Where(c => !c.done && c.Ready(endOfFrame)).ToList())
        {
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) co.done = true;
            else co.Advance();
        }
        coroutines.RemoveAll(c => c.done);
    }

    // New objects land in the active scene (the DontDestroyOnLoad scene before any load).
    internal static SceneData NewObjectScene() => active ?? ddol;

    // Brings Awake/OnEnable/OnDisable of a hierarchy in line with its active and enabled state.
    internal static void Sync(GameObject g)
    {
        if (g.destroyed) return;
        foreach (var c in g.comps.ToArray()) if (c is Behaviour b) SyncOne(b);
        foreach (var ch in g.tr.children.ToArray()) Sync(ch.gameObject);
    }

    internal static void SyncOne(Behaviour b)
    {
        if (b.destroyed || b.go == null) return;
        bool run = b.go.activeInHierarchy;
        if (run && b is MonoBehaviour { awoken: false } mb)
        {
            mb.awoken = true;
            mb.CallMessage("Awake");
            if (b.destroyed) return;
            run = b.go.activeInHierarchy;
        }
        bool on = run && b.enabled;
        if (on == b.onState) return;
        b.onState = on;
        (b as MonoBehaviour)?.CallMessage(on ? "OnEnable" : "OnDisable");
    }

    static void DestroyPending()
    {
        while (pendingDestroy.Count > 0)
        {
            var list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in list) DestroyNow(o);
        }
        if (!anyDestroyed) return;
        anyDestroyed = false;
        registry.RemoveAll(o => o.destroyed);
        behaviours.RemoveAll(b => b.destroyed);
    }

    internal static void DestroyNow(Object o)
    {
        if (o is null || o.destroyed) return;
        anyDestroyed = true;
        if (o is GameObject g)
        {
            if (g.tr.parentT != null) g.tr.parentT.children.Remove(g.tr);
            else g.sceneData?.roots.Remove(g);
            Kill(g);
        }
        else if (o is Transform) { }
        else if (o is Component c) { Kill(c); c.go.comps.Remove(c); }
        else o.destroyed = true;
    }

    static void Kill(GameObject g)
    {
        foreach (var c in g.comps.ToArray()) Kill(c);
        foreach (var ch in g.tr.children.ToArray()) Kill(ch.gameObject);
        g.destroyed = true;
    }

    static void Kill(Component c)
    {
        if (c.destroyed) return;
        if (c is Behaviour b && b.onState)
        {
            b.onState = false;
            (b as MonoBehaviour)?.CallMessage("OnDisable");
        }
        if (c is MonoBehaviour { awoken: true } mb) mb.CallMessage("OnDestroy");
        c.destroyed = true;
    }

    internal static bool QueueLoad(string name, AsyncOperation op = null)
    {
        if (!builders.ContainsKey(name))
        {
            Write("Error", $"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
            return false;
        }
        pendingLoads.Add((name, op));
        return true;
    }

    // Single mode: every scene but DontDestroyOnLoad goes; the new one is built, made active, announced.
    static void LoadPending()
    {
        if (pendingLoads.Count == 0) return;
        var loads = pendingLoads.ToArray();
        pendingLoads.Clear();
        foreach (var (name, op) in loads)
        {
            foreach (var s in scenes.ToArray())
            {
                if (s == ddol) continue;
                foreach (var g in s.roots.ToArray()) Kill(g);
                s.roots.Clear();
                s.loaded = false;
                scenes.Remove(s);
                anyDestroyed = true;
            }
            var sd = new SceneData(name);
            scenes.Add(sd);
            active = sd;
            Hook(builders[name]);
            SceneManager.RaiseLoaded(new Scene(sd), LoadSceneMode.Single);
            if (op != null) op.isDone = true;
        }
        if (anyDestroyed) DestroyPending();
    }
}

public static class Assets
{
    // A root that lives in no scene: its parts never get messages; Instantiate makes live copies.
    public static GameObject NewPrefab(string name) => new(name, null, true);
}
