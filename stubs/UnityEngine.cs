// Stand-in for the Unity engine: objects, components, a translation-only transform tree and a
// frame loop that sends Awake, Update and OnDestroy, with the members that src/ and the start call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    /// <summary>
    /// Every game object not yet destroyed, in creation order.
    /// </summary>
    internal static readonly List<GameObject> Live = new();

    public virtual string name { get; set; } = "";

    public static T? FindFirstObjectByType<T>() where T : Object =>
        Live.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<T>().FirstOrDefault();

    /// <summary>
    /// Removes the object and its children at once, sending OnDestroy to their MonoBehaviours.
    /// </summary>
    public static void Destroy(GameObject obj)
    {
        if (!Live.Contains(obj)) return;
        foreach (var child in obj.transform.Children.ToList()) Destroy(child.gameObject);
        obj.transform.parent = null;
        Live.Remove(obj);
        foreach (var behaviour in obj.Components.OfType<MonoBehaviour>()) behaviour.Send("OnDestroy");
    }

    /// <summary>
    /// Copies the object with its components memberwise and its children, under parent.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copy = Copy(original);
        copy.name = original.name + "(Clone)";
        copy.transform.parent = parent;
        return copy;
    }

    private static GameObject Copy(GameObject original)
    {
        var copy = new GameObject(original.name) { active = original.active };
        copy.Components.Clear();
        foreach (var component in original.Components)
        {
            var clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            copy.Components.Add(clone);
            if (clone is Transform transform) { transform.Children = new(); transform.Parent = null; copy.transform = transform; }
        }
        foreach (var child in original.transform.Children) Copy(child.gameObject).transform.parent = copy.transform;
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    internal bool active = true;

    /// <summary>
    /// A RectTransform among components makes this a UI object; other types are added.
    /// </summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)Activator.CreateInstance(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform))!;
        transform.gameObject = this;
        Components.Add(transform);
        Live.Add(this);
        foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
    }

    public Transform transform { get; internal set; }
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    private Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type)!;
        component.gameObject = this;
        Components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Send("Awake");
        return component;
    }

    public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return Array.Empty<T>();
        return Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>
    /// Calls the engine message by name, as Unity does for a private Awake, Update or OnDestroy.
    /// </summary>
    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
}

/// <summary>
/// Position only: no rotation or scale, so points move by the world position.
/// </summary>
public class Transform : Component
{
    internal List<Transform> Children = new();
    internal Transform? Parent;

#nullable disable
    /// <summary>
    /// Nullable-oblivious, as the engine's own API is.
    /// </summary>
    public Transform parent
    {
        get => Parent;
        set { Parent?.Children.Remove(this); Parent = value; value?.Children.Add(this); }
    }
#nullable restore

    public Vector3 localPosition { get; set; }
    public Vector3 position => (parent?.position ?? default) + localPosition;
    public Vector3 TransformPoint(Vector3 point) => position + point;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

public sealed class RectTransform : Transform
{
    public Rect rect { get; set; }
}

public struct Rect(float x, float y, float width, float height)
{
    public Vector2 center => new(x + width / 2, y + height / 2);
    public float height { get; } = height;
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public static class Time
{
    public static float unscaledTime { get; private set; }

    /// <summary>
    /// Runs one frame of the stand-in engine: advances the clock, then sends Update to each live,
    /// active, enabled MonoBehaviour.
    /// </summary>
    public static void RunFrame(float seconds = 0.5f)
    {
        unscaledTime += seconds;
        foreach (var go in Object.Live.ToList().Where(go => go.activeInHierarchy))
            foreach (var behaviour in go.Components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList()) behaviour.Send("Update");
    }
}
