// Engine stand-in for Unity's Object: registry, null semantics, Destroy, Instantiate, DontDestroyOnLoad, finds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine;

[Flags]
public enum HideFlags { HideAndDontSave = 61 }

public class Object
{
    internal int id;
    internal bool destroyed;
    string nm = "";

    public Object() => Register();

    internal void Register() { id = ++Engine.nextId; destroyed = false; Engine.registry.Add(this); }

    public string name
    {
        get => this is Component c ? c.gameObject.nm : nm;
        set { if (this is Component c) c.gameObject.nm = value; else nm = value; }
    }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;

    static bool Dead(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);
    public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    // Deferred to the end of the frame, as in Unity.
    public static void Destroy(Object obj) { if (obj) Engine.pendingDestroy.Add(obj); }

    public static void DontDestroyOnLoad(Object target)
    {
        // For any object in a hierarchy, its root is moved here, whereas Unity acts only on root
        // GameObjects or components on them and otherwise just logs a warning.
        var go = (target as GameObject ?? (target as Component)?.gameObject)?.transform.root.gameObject;
        if (!go || go.sceneData == Engine.ddol) return;
        go.sceneData?.roots.Remove(go);
        go.sceneData = Engine.ddol;
        Engine.ddol.roots.Add(go);
        Engine.Sync(go);
    }

    // Components and GameObjects active in a live scene (no assets, no prefabs), in creation order.
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Engine.registry.OfType<T>().Where(o => !o.destroyed && (o as GameObject ?? (o as Component)?.gameObject)?.activeInHierarchy == true).ToArray();

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);

    static Object Clone(Object original, Transform parent, bool stays)
    {
        var src = original as GameObject ?? (original as Component)?.gameObject;
        if (src is null)
        {
            var copy = (Object)original.MemberwiseClone();
            copy.Register();
            copy.nm = original.nm + "(Clone)";
            return copy;
        }
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        var root = CloneTree(src, map);
        root.nm = src.nm + "(Clone)";
        foreach (var c in map.Values) if (c is Component comp and not Transform) Remap(comp, map);
        var t = root.transform;
        if (parent is null)
        {
            t.localPosition = src.transform.position; t.lr = src.transform.rotation;
            root.sceneData = Engine.NewObjectScene();
            root.sceneData.roots.Add(root);
        }
        else
        {
            var (p, r) = (src.transform.position, src.transform.rotation);
            t.Attach(parent);
            if (stays) t.SetPositionAndRotation(p, r);
        }
        Engine.Sync(root);
        return map[original];
    }

    static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map)
    {
        var g = new GameObject(s.nm, null, false) { active = s.active, layerV = s.layerV, tagV = s.tagV };
        map[s] = g;
        foreach (var sc in s.comps)
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // leaves class instances and lists other than Object lists shared with the source,
            // whereas Unity copies only serialized fields, deep-copying serializable values, and
            // the other fields start as freshly constructed.
            var c = (Component)sc.MemberwiseClone();
            c.Register();
            c.go = g;
            c.ResetState();
            g.comps.Add(c);
            map[sc] = c;
            if (c is Transform t) { g.tr = t; t.children = new List<Transform>(); t.parentT = null; }
            if (c is MonoBehaviour mb) Engine.behaviours.Add(mb);
        }
        foreach (var ch in s.transform.children)
        {
            var cg = CloneTree(ch.gameObject, map);
            cg.tr.parentT = g.tr;
            g.tr.children.Add(cg.tr);
        }
        return g;
    }

    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

    // Points references into the source hierarchy at the clone; arrays and lists of Objects are copied.
    static void Remap(Component c, Dictionary<Object, Object> map)
    {
        var type = c.GetType();
        if (!fieldCache.TryGetValue(type, out var fields))
        {
            var list = new List<FieldInfo>();
            for (var t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            fieldCache[type] = fields = list.ToArray();
        }
        object M(object v) => v is Object o && map.TryGetValue(o, out var n) ? n : v;
        foreach (var f in fields)
        {
            var v = f.GetValue(c);
            if (v is Object) f.SetValue(c, M(v));
            else if (v is Array a)
            {
                var b = (Array)a.Clone();
                if (a.Rank == 1 && !a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < b.Length; i++) b.SetValue(M(b.GetValue(i)), i);
                f.SetValue(c, b);
            }
            else if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                     && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
            {
                var n = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) n.Add(M(e));
                f.SetValue(c, n);
            }
        }
    }
}

public static class Resources
{
    // Everything alive: inactive objects, prefab parts and assets included.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.registry.OfType<T>().Where(o => !o.destroyed).ToArray();
}
