// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform): a scene of objects whose script messages (Awake, OnEnable, ...) are
// found by name through reflection, as the engine does, and run by UnityHost's loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Every live object in creation order; the loop, Find* and Resources read snapshots of it.
    private static readonly List<Object> all = new();
    private static readonly List<Object> pending = new();
    private string ownName = "";
    internal bool destroyed, keepOnLoad;

    public Object() => Register(this);

    public string name
    {
        get => this is Component { gameObject: { } owner } ? owner.ownName : ownName;
        set { if (this is Component { gameObject: { } owner }) owner.ownName = value; else ownName = value; }
    }

    // A destroyed object is "null" to Unity code, though the reference still exists.
    public static implicit operator bool(Object? value) => value is not null && !value.destroyed;

    public static bool operator ==(Object? a, Object? b) => !a || !b ? !a && !b : ReferenceEquals(a, b);

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => other is Object value ? this == value : other is null && !this;

    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

    public override string ToString() => $"{name} ({GetType().Name})";

    // Destroy is deferred to the end of the frame, so the object still answers until then.
    public static void Destroy(Object? target)
    {
        if (!target) return;
        lock (pending) if (!pending.Contains(target!)) pending.Add(target!);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var owner = target as GameObject ?? (target as Component)?.gameObject;
        if (owner) owner!.transform.root.gameObject.keepOnLoad = true;
    }

    public static T Instantiate<T>(T original) where T : Object => original switch
    {
        GameObject source => (T)(Object)Clone(source, null),
        Component source => (T)(Object)Clone(source.gameObject, null).components[source.gameObject.components.IndexOf(source)],
        _ => (T)Copy(original),
    };

    // Finds scene objects (GameObjects and components), by default only those active in the hierarchy.
    public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

    public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Scene(typeof(T), includeInactive).FirstOrDefault()!;

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene(typeof(T), includeInactive).Cast<T>().ToArray();

    public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

    public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Scene(type, includeInactive).ToArray();

    internal static Object[] Snapshot() { lock (all) return all.ToArray(); }

    internal static void Register(Object value) { lock (all) all.Add(value); }

    // Marks the object dead and forgets it; subclasses send their messages first.
    internal virtual void DestroyNow()
    {
        destroyed = true;
        lock (all) all.Remove(this);
    }

    // Runs the queued Destroy calls, including those queued by OnDestroy on the way.
    internal static void FlushDestroys()
    {
        while (true)
        {
            Object[] batch;
            lock (pending) { batch = pending.ToArray(); pending.Clear(); }
            if (batch.Length == 0) return;
            foreach (var target in batch) if (target) target.DestroyNow();
        }
    }

    internal static void ClearPending() { lock (pending) pending.Clear(); }

    private static IEnumerable<Object> Scene(Type type, bool includeInactive) => Snapshot().Where(value => type.IsInstanceOfType(value)
        && value switch { GameObject g => includeInactive || g.activeInHierarchy, Component c => includeInactive || c.gameObject.activeInHierarchy, _ => false });

    // An asset copy: a shallow copy of its fields as a new live object.
    private static Object Copy(Object original)
    {
        var copy = (Object)original.MemberwiseClone();
        copy.destroyed = copy.keepOnLoad = false;
        copy.ownName = original.name + "(Clone)";
        Register(copy);
        return copy;
    }

    // A GameObject copy: the same component types with their public fields, then the children;
    // messages run once the copy is built, as when a prefab is instantiated.
    private static GameObject Clone(GameObject source, Transform? parent)
    {
        var copy = new GameObject(parent is null ? source.name + "(Clone)" : source.name, source.transform.GetType());
        copy.SetActiveQuietly(source.activeSelf);
        copy.transform.SetParentQuietly(parent);
        copy.transform.CopyFrom(source.transform);
        foreach (var component in source.components.Skip(1))
        {
            var clone = copy.Attach(component.GetType());
            foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)) field.SetValue(clone, field.GetValue(component));
            if (component is Behaviour behaviour) ((Behaviour)clone).SetEnabledQuietly(behaviour.enabled);
        }
        foreach (var child in source.transform.children) Clone(child.gameObject, copy.transform);
        if (parent is null) copy.Refresh();
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    public GameObject() : this("New Game Object") { }

    // A Transform subtype among the types (RectTransform) becomes the object's transform.
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        var transformType = Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
        transform = (Transform)Attach(transformType);
        foreach (var type in components) if (type != transformType) AddComponent(type);
    }

    public Transform transform { get; private set; }

    public GameObject gameObject => this;

    public bool activeSelf => active;

    public bool activeInHierarchy => active && !destroyed && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        Refresh();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
        var component = Attach(componentType);
        if (component is Behaviour behaviour) behaviour.Refresh();
        return component;
    }

    // Unity's GetComponent is null-oblivious: callers compare the result with null.
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType)!;

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    internal Component Attach(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    internal void SetActiveQuietly(bool value) => active = value;

    // Brings every behaviour below this object in line with its enabled and active state.
    internal void Refresh()
    {
        foreach (var component in components.ToArray()) if (component is Behaviour behaviour) behaviour.Refresh();
        foreach (var child in transform.children.ToArray()) child.gameObject.Refresh();
    }

    // OnDisable for the whole subtree first, then OnDestroy, then the objects die.
    internal override void DestroyNow()
    {
        if (destroyed) return;
        var objects = new List<GameObject>();
        Collect(objects);
        var behaviours = objects.SelectMany(value => value.components).OfType<Behaviour>().ToArray();
        foreach (var behaviour in behaviours) behaviour.Disable();
        foreach (var behaviour in behaviours) if (behaviour.awoken) Lifecycle.Call(behaviour, "OnDestroy");
        transform.SetParentQuietly(null);
        foreach (var value in objects)
        {
            foreach (var component in value.components) component.Die();
            value.Die();
        }
    }

    private void Collect(List<GameObject> objects)
    {
        objects.Add(this);
        foreach (var child in transform.children) child.gameObject.Collect(objects);
    }

    private void Die() => base.DestroyNow();

    private Transform ReplaceTransform(Type type)
    {
        if (transform.GetType() == type) return transform;
        var old = transform;
        var replacement = (Transform)Activator.CreateInstance(type, true)!;
        replacement.gameObject = this;
        replacement.CopyFrom(old);
        var parent = old.parent;
        var index = old.GetSiblingIndex();
        old.SetParentQuietly(null);
        replacement.SetParentQuietly(parent);
        if (parent is not null) { parent.children.Remove(replacement); parent.children.Insert(index, replacement); }
        foreach (var child in old.children.ToArray()) child.SetParentQuietly(replacement);
        components[0] = replacement;
        transform = replacement;
        old.Die();
        return replacement;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public Component GetComponent(Type type) => gameObject.GetComponent(type);

    public T[] GetComponents<T>() => gameObject.GetComponents<T>();

    // Destroying one component: its messages, then it leaves its GameObject. A Transform can't be destroyed alone.
    internal override void DestroyNow()
    {
        if (destroyed || this is Transform) return;
        if (this is Behaviour behaviour)
        {
            behaviour.Disable();
            if (behaviour.awoken) Lifecycle.Call(this, "OnDestroy");
        }
        gameObject.components.Remove(this);
        Die();
    }

    internal void Die() => base.DestroyNow();
}

public class Behaviour : Component
{
    private bool enabledSelf = true;
    internal bool running, awoken, started;

    public bool enabled
    {
        get => enabledSelf;
        set
        {
            if (enabledSelf == value) return;
            enabledSelf = value;
            if (!destroyed) Refresh();
        }
    }

    public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject.activeInHierarchy;

    internal void SetEnabledQuietly(bool value) => enabledSelf = value;

    // Awake once when the object is first active, then OnEnable/OnDisable on each change.
    internal void Refresh()
    {
        if (destroyed) return;
        if (!gameObject.activeInHierarchy) { Disable(); return; }
        if (!awoken) { awoken = true; Lifecycle.Call(this, "Awake"); }
        var wanted = isActiveAndEnabled;
        if (wanted == running) return;
        running = wanted;
        Lifecycle.Call(this, wanted ? "OnEnable" : "OnDisable");
    }

    internal void Disable()
    {
        if (!running) return;
        running = false;
        Lifecycle.Call(this, "OnDisable");
    }
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform? parentTransform;

    public Transform? parent { get => parentTransform; set => SetParent(value); }

    public Transform root => parentTransform?.root ?? this;

    public int childCount => children.Count;

    // Plain fields: nothing in the stand-in composes positions through the hierarchy.
    public Vector3 position { get; set; }

    // The unit +x axis of the object's rotation; the host points it where the object faces.
    public Vector3 right { get; set; } = Vector3.right;

    public void SetParent(Transform? parent) => SetParent(parent, true);

    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, parentTransform)) return;
        for (var ancestor = parent; ancestor is not null; ancestor = ancestor.parentTransform)
            if (ReferenceEquals(ancestor, this)) throw new InvalidOperationException("A transform can't be parented under itself.");
        SetParentQuietly(parent);
        gameObject.Refresh();
    }

    public Transform GetChild(int index) => children[index];

    // Takes a child name or a "child/grandchild" path.
    public Transform Find(string name)
    {
        Transform? current = this;
        foreach (var part in name.Split('/')) current = current?.children.FirstOrDefault(child => child.name == part);
        return current!;
    }

    public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

    public void SetAsLastSibling()
    {
        if (parentTransform is null) return;
        parentTransform.children.Remove(this);
        parentTransform.children.Add(this);
    }

    internal void SetParentQuietly(Transform? parent)
    {
        parentTransform?.children.Remove(this);
        parentTransform = parent;
        parent?.children.Add(this);
    }

    // Lets a subclass (RectTransform) carry its own layout over when it replaces or clones a transform.
    internal virtual void CopyFrom(Transform source)
    {
        position = source.position;
        right = source.right;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrderAttribute : Attribute
{
    public DefaultExecutionOrderAttribute(int order) => this.order = order;

    public int order { get; }
}

public static class Resources
{
    // Every live object of the type: scene objects, inactive ones, and assets such as sprites and fonts.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Snapshot().OfType<T>().ToArray();
}

public static class Debug
{
    public static void Log(object? message) => Console.WriteLine($"[Unity] {message}");

    public static void LogWarning(object? message) => Console.WriteLine($"[Unity Warning] {message}");

    public static void LogError(object? message) => Console.WriteLine($"[Unity Error] {message}");

    public static void LogException(Exception exception) => Console.WriteLine($"[Unity Exception] {exception}");
}

// Script messages, found by name on private or public instance methods up the type chain, as
// the engine does. Invoking the MethodInfo goes through any Harmony patch on it.
internal static class Lifecycle
{
    private static readonly Dictionary<(Type, string, int), MethodInfo?> cache = new();

    internal static MethodInfo? Find(Type type, string name, int parameters)
    {
        lock (cache)
        {
            if (cache.TryGetValue((type, name, parameters), out var method)) return method;
            for (var current = type; current is not null && method is null; current = current.BaseType)
                method = current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(candidate => candidate.Name == name && candidate.GetParameters().Length == parameters);
            return cache[(type, name, parameters)] = method;
        }
    }

    // An exception from a message is printed and the caller carries on, as in Unity.
    internal static bool Call(object target, string name, params object?[] arguments)
    {
        var method = Find(target.GetType(), name, arguments.Length);
        if (method is null) return false;
        try { method.Invoke(target, arguments); }
        catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
        return true;
    }

    // Raises an engine event one handler at a time, so one throwing handler doesn't stop the rest.
    internal static void Raise(Delegate? handlers, params object?[] arguments)
    {
        if (handlers is null) return;
        foreach (var handler in handlers.GetInvocationList())
        {
            try { handler.DynamicInvoke(arguments); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
        }
    }
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined,
}

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }

    public static bool visible { get; set; } = true;
}

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace,
}

public sealed class Sprite : Object
{
    // Host side: the game's loaded sprites are made by name (Unity builds them from textures).
    public Sprite(string name, Vector4 border = default, float pixelsPerUnit = 100)
    {
        this.name = name;
        this.border = border;
        this.pixelsPerUnit = pixelsPerUnit;
    }

    public Vector4 border { get; }

    public float pixelsPerUnit { get; }
}
