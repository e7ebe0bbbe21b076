// Stand-in for UnityEngine.Object, GameObject, Component, Transform, Behaviour, MonoBehaviour and
// ScriptableObject; not Unity's code. It keeps Unity's rules that the mod relies on: a destroyed
// object compares equal to null, Destroy takes effect at the end of the frame and DestroyImmediate at
// once, a GameObject is active in the hierarchy only when it and every parent are active, and
// Instantiate copies a GameObject with its children and components, pointing references inside the
// copy at the copy's own objects. Like Unity's serializer, the copy drops [NonSerialized] fields and
// event handlers and deep-copies plain objects.
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    private static readonly List<(Object Target, float At)> pendingDestroys = new();
    private string objectName = "";

    internal bool destroyed;

    public virtual string name { get => objectName; set => objectName = value ?? ""; }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object value ? this == value : other is null && destroyed;

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().Name})";

    /// <summary>Takes effect at the end of the current frame.</summary>
    public static void Destroy(Object target) => Destroy(target, 0f);

    /// <summary>Takes effect at the end of the first frame whose game time reaches now + delay.</summary>
    public static void Destroy(Object target, float delay)
    {
        if (target is not null && !target.destroyed) pendingDestroys.Add((target, Time.time + Math.Max(0f, delay)));
    }

    public static void DestroyImmediate(Object target)
    {
        if (target is null || target.destroyed) return;
        switch (target)
        {
            case GameObject gameObject: gameObject.DestroyTree(); break;
            // Throws here, unlike Unity, which logs an error and leaves the Transform in place; a
            // deferred Destroy of a Transform throws when the frame's destroys run.
            case Transform transform: throw new InvalidOperationException("A Transform cannot be destroyed on its own.");
            case Component component: component.Detach(); break;
            default: target.destroyed = true; break;
        }
    }

    internal static void ProcessDestroys()
    {
        for (var index = 0; index < pendingDestroys.Count; index++)
        {
            var (target, at) = pendingDestroys[index];
            if (at > Time.time) continue;
            pendingDestroys.RemoveAt(index--);
            DestroyImmediate(target);
        }
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    /// <summary>
    /// Only a GameObject can be copied, and anything else throws, unlike Unity. Unity copies a
    /// component's whole GameObject and returns the matching component, and copies a
    /// ScriptableObject on its own.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        original is GameObject gameObject ? (T)(Object)Cloner.Clone(gameObject, parent, worldPositionStays)
            : throw new ArgumentException("Only GameObjects can be instantiated here.");

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

    /// <summary>Components of type T in creation order; inactive ones only when asked for.</summary>
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
    {
        var found = new List<T>();
        foreach (var gameObject in GameObject.all)
        {
            if (gameObject.destroyed || (!includeInactive && !gameObject.activeInHierarchy)) continue;
            if (gameObject is T self) found.Add(self);
            foreach (var component in gameObject.components)
                if (component is T match) found.Add(match);
        }
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal List<Component> components = new();
    private bool active = true;
    private Scene ownScene;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        ownScene = SceneManager.GetActiveScene();
        all.Add(this);
    }

    public Transform transform { get; private set; }

    public bool activeSelf => active;

    public bool activeInHierarchy => !destroyed && active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>The scene of the root object; a child moves with its root.</summary>
    public Scene scene => transform.parent is null ? ownScene : transform.root.gameObject.ownScene;

    internal void SetScene(Scene scene) => ownScene = scene;

    /// <summary>
    /// Only the flag changes and no component is told, unlike Unity, which sends OnEnable or
    /// OnDisable when the object's active state in the hierarchy changes.
    /// </summary>
    public void SetActive(bool value) => active = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        // Awake runs at once even on an inactive object, unlike Unity, which holds it back until
        // the GameObject is first active.
        component.Awake();
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (var component in components)
            if (component is T match) return match;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        foreach (var match in Collect<T>(includeInactive)) return match;
        return default;
    }

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
        new Il2CppReferenceArray<T>(Collect<T>(includeInactive).ToArray());

    public T GetComponentInParent<T>()
    {
        // Inactive objects are searched too, unlike Unity, whose form without includeInactive
        // skips components on inactive GameObjects.
        for (var current = transform; current is not null; current = current.parent)
        {
            var match = current.gameObject.GetComponent<T>();
            if (match is not null) return match;
        }
        return default;
    }

    /// <summary>Only active objects are found, by exact name.</summary>
    public static GameObject Find(string name)
    {
        // A name holding '/' is matched as a whole here, unlike Unity, which reads it as a path
        // down the hierarchy.
        foreach (var gameObject in all)
            if (gameObject.activeInHierarchy && gameObject.name == name) return gameObject;
        return null;
    }

    private IEnumerable<T> Collect<T>(bool includeInactive)
    {
        if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
        foreach (var component in components.ToArray())
            if (component is T match) yield return match;
        foreach (var child in transform.children.ToArray())
            foreach (var match in child.gameObject.Collect<T>(includeInactive)) yield return match;
    }

    internal void DestroyTree()
    {
        foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
        // OnDestroy runs on every component here, unlike Unity, which calls it only for objects
        // that have been active.
        foreach (var component in components) { component.destroyed = true; component.OnDestroy(); }
        transform.parent?.children.Remove(transform);
        destroyed = true;
        all.Remove(this);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    /// <summary>Called when the component is added to a GameObject (not for Instantiate copies).</summary>
    internal protected virtual void Awake() { }

    /// <summary>Called when the component or its GameObject is destroyed.</summary>
    internal protected virtual void OnDestroy() { }

    internal void Detach()
    {
        destroyed = true;
        OnDestroy();
        gameObject.components.Remove(this);
    }
}

/// <summary>Position and rotation are kept relative to the parent; there is no scale.</summary>
public sealed class Transform : Component
{
    [NonSerialized] internal List<Transform> children = new();
    private Transform parentTransform;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; }

    public Transform parent => parentTransform;

    public Transform root => parentTransform is null ? this : parentTransform.root;

    public Vector3 position
    {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) return;
        position = worldPosition;
        rotation = worldRotation;
    }

    internal void RelinkChildren()
    {
        children = new List<Transform>();
        foreach (var component in GameObject.all)
            if (component.transform.parentTransform == this) children.Add(component.transform);
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain field, so changing it sends no OnEnable or OnDisable, unlike Unity's enabled
    /// property.
    /// </summary>
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Runs once a frame while the component is enabled and its GameObject is active.</summary>
    public virtual void Update() { }

    public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutines.Start(routine, this);

    public void StopCoroutine(Coroutine routine) => routine?.Stop();
}

/// <summary>
/// Copies a hierarchy for Instantiate. Objects inside the copied hierarchy are mapped to their
/// copies, objects outside it stay shared, plain objects are copied deeply and handlers dropped.
/// </summary>
internal static class Cloner
{
    internal static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays)
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var gameObjects = new List<GameObject>();
        void Copy(GameObject source)
        {
            var copy = (GameObject)source.ShallowCopyPlain();
            map[source] = copy;
            gameObjects.Add(copy);
            foreach (var component in source.components) map[component] = component.ShallowCopyPlain();
            foreach (var child in source.transform.children) Copy(child.gameObject);
        }
        Copy(original);
        foreach (var copy in map.Values.ToArray()) FixFields(copy, map);
        // The copy's components get no Awake call, unlike Unity, which runs Awake on them when the
        // copy is active.
        GameObject.all.AddRange(gameObjects);
        foreach (var copy in gameObjects) copy.transform.RelinkChildren();
        var root = gameObjects[0];
        var worldPosition = original.transform.position;
        root.transform.SetParent(null, false);
        root.SetScene(parent is null ? SceneManager.GetActiveScene() : parent.gameObject.scene);
        root.transform.SetParent(parent, false);
        if (worldPositionStays) root.transform.position = worldPosition;
        return root;
    }

    private static void FixFields(object target, Dictionary<object, object> map)
    {
        // Every field, private ones included, keeps its value in the copy, unlike Unity, which
        // copies only serialized fields and leaves the rest at their defaults.
        for (var type = target.GetType(); type is not null && type != typeof(object); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsNotSerialized) { field.SetValue(target, null); continue; }
                var value = field.GetValue(target);
                var copy = CopyValue(value, map);
                if (!ReferenceEquals(copy, value)) field.SetValue(target, copy);
            }
    }

    private static object CopyValue(object value, Dictionary<object, object> map)
    {
        if (value is null || value is string || value is Type || value is MemberInfo || value.GetType().IsValueType) return value;
        if (value is Delegate) return null;
        if (map.TryGetValue(value, out var mapped)) return mapped;
        if (value is Object) return value;
        if (value is Array array)
        {
            var copy = (Array)array.Clone();
            map[value] = copy;
            for (var index = 0; index < copy.Length; index++) copy.SetValue(CopyValue(copy.GetValue(index), map), index);
            return copy;
        }
        var plain = value is Il2CppObjectBase wrapper ? wrapper.ShallowCopyPlain() : MemberwiseCopy(value);
        map[value] = plain;
        FixFields(plain, map);
        return plain;
    }

    private static readonly MethodInfo memberwiseClone =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static object MemberwiseCopy(object value) => memberwiseClone.Invoke(value, null);
}
