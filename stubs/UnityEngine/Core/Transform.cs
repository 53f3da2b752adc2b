// Engine stand-in for Unity's Transform and RectTransform (hierarchy, local/world math, UI rects).
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine;

public class Transform : Component
{
    internal Vector3 lp;
    internal Quaternion lr = Quaternion.identity;
    internal Vector3 ls = Vector3.one;
    internal Transform parentT;
    internal List<Transform> children = new();

    internal Transform() { }

    public virtual Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? lr : parentT.rotation * lr;
        set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 p)
    {
        var local = localPosition + lr * Vector3.Scale(ls, p);
        return parentT == null ? local : parentT.TransformPoint(local);
    }

    internal Vector3 InverseTransformPoint(Vector3 p)
    {
        if (parentT != null) p = parentT.InverseTransformPoint(p);
        var v = Quaternion.Inverse(lr) * (p - localPosition);
        return new Vector3(ls.x == 0 ? 0 : v.x / ls.x, ls.y == 0 ? 0 : v.y / ls.y, ls.z == 0 ? 0 : v.z / ls.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Transform parent => parentT;
    public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    /// <summary>
    /// An index out of range throws ArgumentOutOfRangeException from the list here, whereas Unity
    /// throws a UnityException.
    /// </summary>
    public Transform GetChild(int index) => children[index];

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t.parentT) if (t == p) return true;
        return false;
    }

    // Slash-separated path of child names, inactive children included.
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            Transform next = null;
            foreach (var c in t.children) if (c.name == part) { next = c; break; }
            if ((t = next) == null) return null;
        }
        return t;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == parentT) return;
        var (pos, rot, sc) = (position, rotation, lossyScale);
        Attach(p);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            var ps = p == null ? Vector3.one : p.lossyScale;
            ls = new Vector3(ps.x == 0 ? sc.x : sc.x / ps.x, ps.y == 0 ? sc.y : sc.y / ps.y, ps.z == 0 ? sc.z : sc.z / ps.z);
        }
        Engine.Sync(gameObject);
    }

    // Moves into the new parent's children (or back to its scene's roots) without touching local values.
    internal void Attach(Transform p)
    {
        var g = gameObject;
        var sd = root.gameObject.sceneData;
        if (parentT != null) parentT.children.Remove(this);
        else g.sceneData?.roots.Remove(g);
        parentT = p;
        if (p != null) { p.children.Add(this); g.sceneData = null; }
        else { g.sceneData = sd; sd?.roots.Add(g); }
    }

    public void SetAsLastSibling()
    {
        var list = parentT != null ? (System.Collections.IList)parentT.children : gameObject.sceneData?.roots;
        if (list == null) return;
        list.Remove(parentT != null ? this : gameObject);
        list.Add(parentT != null ? this : gameObject);
    }
}

// Position follows the parent rect: localPosition = anchor reference point + anchoredPosition.
public sealed class RectTransform : Transform
{
    Vector2 anchored;
    float z;
    Vector2 min = new(0.5f, 0.5f), max = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), size = new(100, 100);

    internal RectTransform() { }

    public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
    public Vector2 sizeDelta { get => size; set => size = value; }
    public Vector2 anchorMin { set => min = value; }
    public Vector2 anchorMax { set => max = value; }
    public Vector2 pivot { set => piv = value; }

    Rect ParentRect => parentT is RectTransform p ? p.rect : default;

    public Rect rect
    {
        get
        {
            var pr = ParentRect;
            float w = pr.width * (max.x - min.x) + size.x, h = pr.height * (max.y - min.y) + size.y;
            return new Rect(-piv.x * w, -piv.y * h, w, h);
        }
    }

    Vector2 AnchorRef
    {
        get
        {
            var pr = ParentRect;
            return new Vector2(pr.x + pr.width * (min.x + (max.x - min.x) * piv.x), pr.y + pr.height * (min.y + (max.y - min.y) * piv.y));
        }
    }

    public override Vector3 localPosition
    {
        get { var a = AnchorRef; return new Vector3(a.x + anchored.x, a.y + anchored.y, z); }
        set { var a = AnchorRef; anchored = new Vector2(value.x - a.x, value.y - a.y); z = value.z; }
    }

    // Bottom-left, top-left, top-right, bottom-right, in world space.
    public void GetWorldCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
        corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
        corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
        corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
    }
}
