// Engine stand-in for Unity's GameObject, Component and Behaviour (activation, component lookups).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal Transform tr;
    internal bool active = true;
    internal int layerV;
    internal string tagV = "Untagged";
    internal SceneData sceneData;   // meaningful on roots; null = prefab part (no scene)

    public GameObject(string name) : this(name, Engine.NewObjectScene(), true) { }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var t in components) AddComponent(t);
    }

    internal GameObject(string name, SceneData scene, bool withTransform)
    {
        this.name = name;
        if (withTransform) { tr = new Transform { go = this }; comps.Add(tr); }
        sceneData = scene;
        scene?.roots.Add(this);
    }

    public Transform transform => tr;
    public Scene scene => new(tr.root.gameObject.sceneData);
    public int layer { get => layerV; set => layerV = value; }
    public bool activeSelf => active;
    internal bool ActiveChain => active && (tr.parentT == null || tr.parentT.gameObject.ActiveChain);
    internal bool Live => !destroyed && tr.root.gameObject.sceneData is { loaded: true };
    public bool activeInHierarchy => ActiveChain && Live;

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        Engine.Sync(this);
    }

    public static GameObject Find(string name)
    {
        foreach (var sd in Engine.scenes)
            foreach (var root in sd.roots.ToArray())
            {
                var hit = name.Contains('/')
                    ? (name.TrimStart('/').Split('/', 2) is var p && root.name == p[0] ? (p.Length == 1 ? root.tr : root.tr.Find(p[1])) : null)?.gameObject
                    : FindIn(root, name);
                if (hit != null && hit.activeInHierarchy) return hit;
            }
        return null;
    }

    static GameObject FindIn(GameObject g, string name)
    {
        if (!g.active) return null;
        if (g.name == name) return g;
        foreach (var c in g.tr.children) if (FindIn(c.gameObject, name) is { } hit) return hit;
        return null;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform)) return ToRect();
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        comps.Add(c);
        if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
        if (c is Behaviour b) Engine.SyncOne(b);
        return c;
    }

    // Swaps the plain Transform for a RectTransform, keeping place, parent and children.
    internal RectTransform ToRect()
    {
        if (tr is RectTransform rt) return rt;
        var old = tr;
        rt = new RectTransform { go = this, parentT = old.parentT, children = old.children, lr = old.lr, ls = old.ls };
        rt.localPosition = old.lp;
        foreach (var ch in rt.children) ch.parentT = rt;
        if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
        comps[comps.IndexOf(old)] = rt;
        tr = rt;
        old.destroyed = true;
        return rt;
    }

    public T GetComponent<T>()
    {
        foreach (var c in comps) if (c is T t) return t;
        return default;
    }

    internal Component GetComponent(Type type)
    {
        foreach (var c in comps) if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    internal T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (var c in comps) if (c is T t) list.Add(t);
        return list.ToArray();
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        if (includeInactive || ActiveChain) Collect(list, includeInactive, false);
        return list.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        if (includeInactive || ActiveChain) Collect(list, includeInactive, true);
        return list.Count > 0 ? list[0] : default;
    }

    // Depth first, this object first; inactive subtrees skipped unless asked for.
    bool Collect<T>(List<T> into, bool inactive, bool firstOnly)
    {
        foreach (var c in comps)
            if (c is T t) { into.Add(t); if (firstOnly) return true; }
        foreach (var ch in tr.children.ToArray())
            if ((inactive || ch.gameObject.active) && ch.gameObject.Collect(into, inactive, firstOnly)) return true;
        return false;
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = tr; t != null; t = t.parentT)
            if ((includeInactive || t.gameObject.ActiveChain) && t.gameObject.GetComponent<T>() is { } hit) return hit;
        return default;
    }
}

public class Component : Object
{
    internal GameObject go;

    public GameObject gameObject => go;
    public Transform transform => go.tr;
    /// <summary>
    /// Any string is stored as the tag here, whereas Unity throws when the tag is not defined in
    /// the project's tag list.
    /// </summary>
    public string tag { get => go.tagV; set => go.tagV = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

    internal virtual void ResetState() { }
}

public class Behaviour : Component
{
    bool en = true;
    internal bool onState;   // OnEnable sent and not yet undone: enabled and active in a live scene

    public bool enabled
    {
        get => en;
        set { if (en == value) return; en = value; Engine.SyncOne(this); }
    }
    public bool isActiveAndEnabled => en && go.activeInHierarchy;

    internal override void ResetState() => onState = false;
}
