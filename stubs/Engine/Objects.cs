// Stand-in for UnityEngine's scene objects (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform): plain in-memory hierarchy, no engine.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine;

/// <summary>
/// Base of everything the engine owns. A destroyed object compares equal to null under == and
/// converts to false, as in Unity; Equals and GetHashCode stay by reference.
/// </summary>
public class Object
{
    internal bool destroyed;
    internal bool dontDestroyOnLoad;

    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    /// <summary>Deferred: the object goes away when the driver ends the frame.</summary>
    public static void Destroy(Object obj)
    {
        if (obj) Engine.pendingDestroys.Add(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj) obj.DestroyNow();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        if (target) target.dontDestroyOnLoad = true;
    }

    internal virtual void DestroyNow() => destroyed = true;

    private static bool IsNull(Object o) => o is null || o.destroyed;

    public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    /// <summary>A new object is a scene root with a plain Transform.</summary>
    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
        Engine.roots.Add(transform);
    }

    public int layer { get; set; }
    public Transform transform { get; private set; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        if (typeof(Transform).IsAssignableFrom(typeof(T)))
        {
            if (transform is T existing) return existing;
            var replacement = new T();
            ReplaceTransform(replacement as Transform);
            return replacement;
        }
        var component = new T();
        // Unity's RequireComponent(typeof(RectTransform)) on canvases and UI components.
        if (component.RequiresRectTransform && transform is not RectTransform) AddComponent<RectTransform>();
        Attach(component);
        component.OnAdded();
        return component;
    }

    /// <summary>First component assignable to T, or a real null.</summary>
    public T GetComponent<T>()
    {
        foreach (var c in components)
            if (c is T t) return t;
        return default;
    }

    /// <summary>This object, then its ancestors; objects inactive in the hierarchy are skipped.</summary>
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
        return default;
    }

    /// <summary>This object, then its descendants depth-first; inactive objects and their subtrees are skipped.</summary>
    public T GetComponentInChildren<T>()
    {
        if (!activeInHierarchy) return default;
        return FindInChildren<T>(this);
    }

    private static T FindInChildren<T>(GameObject go)
    {
        if (go.GetComponent<T>() is T found) return found;
        foreach (var child in go.transform.children)
            if (child.gameObject.activeSelf && FindInChildren<T>(child.gameObject) is T inChild) return inChild;
        return default;
    }

    private void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        if (c is Transform t) transform = t;
    }

    // Adding a RectTransform swaps out the plain Transform, keeping parent, children and sibling index.
    private void ReplaceTransform(Transform next)
    {
        var old = transform;
        next.gameObject = this;
        next.parentTransform = old.parentTransform;
        next.children.AddRange(old.children);
        foreach (var child in next.children) child.parentTransform = next;
        next.localPosition = old.localPosition;
        next.localRotation = old.localRotation;
        next.localScale = old.localScale;
        var siblings = old.Siblings;
        siblings[siblings.IndexOf(old)] = next;
        components[components.IndexOf(old)] = next;
        transform = next;
        old.destroyed = true;
    }

    // Children first, then the components, then this object leaves its parent (or the root list).
    internal override void DestroyNow()
    {
        if (destroyed) return;
        destroyed = true;
        foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in components) c.destroyed = true;
        transform.Siblings.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    internal virtual bool RequiresRectTransform => false;
    internal virtual void OnAdded() { }

    // A Transform cannot be destroyed on its own (Unity refuses too); other components leave their object.
    internal override void DestroyNow()
    {
        if (this is Transform || destroyed) return;
        destroyed = true;
        gameObject.components.Remove(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Queued; the driver's EndFrame steps it once per frame (first step at the end of this frame).</summary>
    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
    {
        ArgumentNullException.ThrowIfNull(routine);
        var coroutine = new Coroutine(this, routine);
        Engine.coroutines.Add(coroutine);
        return coroutine;
    }
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour owner;
    internal readonly Il2CppSystem.Collections.IEnumerator routine;

    internal Coroutine(MonoBehaviour owner, Il2CppSystem.Collections.IEnumerator routine) { this.owner = owner; this.routine = routine; }
}

/// <summary>
/// Position in a plain parent chain: world position = parent.position + localPosition (rotation
/// and scale do not move children). Rotation does compose through parents.
/// </summary>
public class Transform : Component
{
    internal Transform parentTransform;
    internal readonly List<Transform> children = new();

    // The list this transform sits in: its parent's children, or the scene roots.
    internal List<Transform> Siblings => parentTransform is not null ? parentTransform.children : Engine.roots;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        if (!newParent) newParent = null;
        if (destroyed || newParent == parentTransform) return;
        if (newParent is not null && newParent.IsChildOf(this))
            throw new InvalidOperationException($"Cannot parent '{name}' under its own descendant '{newParent.name}'.");
        var world = position;
        Siblings.Remove(this);
        parentTransform = newParent;
        Siblings.Add(this);
        if (worldPositionStays) position = world;
    }

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    /// <summary>Direct child by name; "a/b" walks down one level per segment.</summary>
    public Transform Find(string path)
    {
        var current = this;
        foreach (var part in path.Split('/'))
        {
            current = current.children.Find(c => c.name == part);
            if (current is null) return null;
        }
        return current;
    }

    public bool IsChildOf(Transform ancestor)
    {
        if (ancestor is null) return false;
        for (var t = this; t is not null; t = t.parentTransform)
            if (ReferenceEquals(t, ancestor)) return true;
        return false;
    }

    public int GetSiblingIndex() => Siblings.IndexOf(this);
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetSiblingIndex(int index)
    {
        var siblings = Siblings;
        if (siblings.Remove(this)) siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
    }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public virtual Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
        set => localPosition = parentTransform is null ? value : value - parentTransform.position;
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

    public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
}
