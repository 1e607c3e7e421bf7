// Stand-in for Unity's object model (UnityEngine.dll): objects, game objects, components and the
// frame loop, with only the members that Mappy, the other stand-ins and the example call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    // Unity destroys at the end of the frame, so the object still answers until then.
    public static void Destroy(Object obj) => Engine.pendingDestroy.Add(obj);

    // A destroyed object compares equal to null and reads as false, as in Unity.
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object obj && this == obj;
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public int layer { get; set; }
    public bool activeSelf { get; private set; } = true;
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
    }

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        if (activeInHierarchy) Engine.Wake(transform);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type)!;
        component.gameObject = this;
        components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Engine.behaviours.Add(behaviour);
            // Only Awake runs when a component is added here; Unity also calls OnEnable right
            // after it on an active object.
            if (activeInHierarchy) Engine.Wake(behaviour);
        }
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component component in components)
            if (component is T found && component) return found;
        return default!;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component is not null;
    }

    // Depth first, this object included; inactive objects only when asked for.
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
    {
        result.Clear();
        Collect(transform, includeInactive, result);
    }

    private static void Collect<T>(Transform node, bool includeInactive, List<T> result)
    {
        if (!includeInactive && !node.gameObject.activeInHierarchy) return;
        foreach (Component component in node.gameObject.components)
            if (component is T found && component) result.Add(found);
        foreach (Transform child in node) Collect(child, includeInactive, result);
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        List<T> found = new();
        GetComponentsInChildren(includeInactive, found);
        return found.Count > 0 ? found[0] : default!;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

    /// <summary>
    /// Also finds components on inactive parent objects; Unity's GetComponentInParent without
    /// includeInactive skips inactive ones.
    /// </summary>
    public T GetComponentInParent<T>()
    {
        for (Transform node = transform; node is not null; node = node.parent)
            if (node.gameObject.TryGetComponent(out T found)) return found;
        return default!;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken, started;

    // Unity finds Awake, Start and Update by name, private ones included.
    internal void Call(string method)
    {
        for (Type type = GetType(); type is not null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (info is null) continue;
            info.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            return;
        }
    }
}

public static class Time
{
    public static float time { get; internal set; }
    /// <summary>
    /// Fixed at 0.02 for every frame here, so each frame of RunFrames adds exactly 0.02 to time; in
    /// Unity it is the measured length of the last frame.
    /// </summary>
    public static float deltaTime => 0.02f;
}

// The player loop: Start before a behaviour's first Update, Update on enabled behaviours of active
// objects, then the destroys of the frame.
public static class Engine
{
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Object> pendingDestroy = new();

    internal static void Wake(MonoBehaviour behaviour)
    {
        if (behaviour.awoken) return;
        behaviour.awoken = true;
        behaviour.Call("Awake");
    }

    internal static void Wake(Transform node)
    {
        if (!node.gameObject.activeInHierarchy) return;
        foreach (Component component in node.gameObject.components.ToArray())
            if (component is MonoBehaviour behaviour) Wake(behaviour);
        foreach (Transform child in node) Wake(child);
    }

    /// <summary>
    /// Only Awake, Start and Update are ever sent in this stub; Unity also sends messages such as
    /// OnEnable, LateUpdate, OnDisable and OnDestroy.
    /// </summary>
    public static void RunFrames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            Time.time += Time.deltaTime;
            MonoBehaviour[] live = behaviours.ToArray();
            foreach (MonoBehaviour behaviour in live)
                if (Runs(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            foreach (MonoBehaviour behaviour in live)
                if (Runs(behaviour) && behaviour.started) behaviour.Call("Update");
            foreach (Object obj in pendingDestroy.ToArray()) Remove(obj);
            pendingDestroy.Clear();
        }
    }

    private static bool Runs(MonoBehaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

    private static void Remove(Object obj)
    {
        if (obj is GameObject gameObject)
        {
            gameObject.transform.SetParent(null, false);
            MarkDestroyed(gameObject.transform);
        }
        else if (obj is Component component)
        {
            component.gameObject.components.Remove(component);
            component.destroyed = true;
            if (component is MonoBehaviour behaviour) behaviours.Remove(behaviour);
        }
        else obj.destroyed = true;
    }

    private static void MarkDestroyed(Transform node)
    {
        node.gameObject.destroyed = true;
        foreach (Component component in node.gameObject.components)
        {
            component.destroyed = true;
            if (component is MonoBehaviour behaviour) behaviours.Remove(behaviour);
        }
        foreach (Transform child in node) MarkDestroyed(child);
    }
}
