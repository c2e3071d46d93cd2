// Stand-in for the Unity engine that hosts the game: a plain scene of objects, components and a
// translation-only hierarchy, with no rendering. It lets the mod's code run outside the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object
{
    private static readonly List<Object> _liveObjects = new List<Object>();
    private static int _nextInstanceId = 1;

    private readonly int _instanceId = _nextInstanceId++;
    private bool _destroyed;

    protected Object()
    {
        _liveObjects.Add(this);
    }

    public string name { get; set; }

    internal virtual bool ActiveInScene => true;

    public int GetInstanceID()
    {
        return _instanceId;
    }

    // Unlike the engine, which destroys at the end of the frame, this destroys at once.
    public static void Destroy(Object target)
    {
        if (target != null)
            target.Release();
    }

    /// <summary>
    /// Results come in creation order here; Unity gives no guaranteed order.
    /// </summary>
    public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
    {
        return _liveObjects.OfType<T>().Where(found => includeInactive || found.ActiveInScene).ToArray();
    }

    internal virtual void Release()
    {
        _destroyed = true;
        _liveObjects.Remove(this);
    }

    // As in the engine, a destroyed object compares equal to null.
    public static bool operator ==(Object left, Object right)
    {
        bool leftGone = left is null || left._destroyed;
        bool rightGone = right is null || right._destroyed;
        return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
    }

    public static bool operator !=(Object left, Object right)
    {
        return !(left == right);
    }

    public override bool Equals(object other)
    {
        return ReferenceEquals(this, other);
    }

    public override int GetHashCode()
    {
        return _instanceId;
    }
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        AddComponent(typeof(Transform));
    }

    public GameObject(string name, Il2CppReferenceArray<Il2CppSystem.Type> components) : this(name)
    {
        foreach (Il2CppSystem.Type type in components)
            AddComponent(type.ManagedType);
    }

    public Transform transform { get; private set; }

    public int layer { get; set; }

    public string tag { get; set; } = "Untagged";

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    internal override bool ActiveInScene => activeInHierarchy;

    /// <summary>
    /// Only the flag changes here; Unity also sends the enable and disable messages to the object's
    /// scripts.
    /// </summary>
    public void SetActive(bool value)
    {
        activeSelf = value;
    }

    public T AddComponent<T>() where T : Component
    {
        return (T)AddComponent(typeof(T));
    }

    public T GetComponent<T>() where T : Component
    {
        return _components.OfType<T>().FirstOrDefault();
    }

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component
    {
        return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        List<T> found = new List<T>();
        CollectInChildren(found, includeInactive);
        return found.ToArray();
    }

    internal override void Release()
    {
        foreach (Transform child in transform.Children.ToArray())
            child.gameObject.Release();
        transform.SetParent(null, true);
        foreach (Component component in _components.ToArray())
            component.Release();
        base.Release();
    }

    internal void RemoveComponent(Component component)
    {
        _components.Remove(component);
    }

    private Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        component.name = name;
        // A RectTransform added to a new object takes the place of its plain Transform.
        if (component is Transform replacement)
        {
            transform?.Release();
            transform = replacement;
        }
        _components.Add(component);
        return component;
    }

    private void CollectInChildren<T>(List<T> found, bool includeInactive) where T : Component
    {
        if (!includeInactive && !activeInHierarchy)
            return;

        found.AddRange(_components.OfType<T>());
        foreach (Transform child in transform.Children)
            child.gameObject.CollectInChildren(found, includeInactive);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    internal override bool ActiveInScene => gameObject.activeInHierarchy;

    public T GetComponent<T>() where T : Component
    {
        return gameObject.GetComponent<T>();
    }

    public T GetComponentInParent<T>() where T : Component
    {
        for (Transform current = transform; current != null; current = current.parent)
        {
            T found = current.gameObject.activeInHierarchy ? current.GetComponent<T>() : null;
            if (found != null)
                return found;
        }
        return null;
    }

    public T GetComponentInChildren<T>(bool includeInactive) where T : Component
    {
        return gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        return gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    internal override void Release()
    {
        gameObject.RemoveComponent(this);
        base.Release();
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public class Transform : Component
{
    private Vector3 _localPosition;

    public Transform parent { get; private set; }

    internal List<Transform> Children { get; } = new List<Transform>();

    /// <summary>
    /// Only parent positions add up here; Unity also applies each parent's rotation and scale,
    /// which this stub stores but never uses for positions.
    /// </summary>
    public Vector3 position
    {
        get => parent == null ? _localPosition : parent.position + _localPosition;
        set => _localPosition = parent == null ? value : value - parent.position;
    }

    /// <summary>
    /// A new transform's rotation here is the all-zero quaternion, not the identity a new Unity
    /// transform has.
    /// </summary>
    public Quaternion rotation { get; set; }

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform root => parent == null ? this : parent.root;

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 worldPosition = position;
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
        if (worldPositionStays)
            position = worldPosition;
    }
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta { get; set; }

    public Vector2 anchorMin { get; set; }

    public Vector2 anchorMax { get; set; }

    public Vector2 offsetMin { get; set; }

    public Vector2 offsetMax { get; set; }

    public Vector2 pivot { get; set; }

    public Vector2 anchoredPosition { get; set; }
}

public class Camera : Behaviour
{
    public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(camera => camera.enabled).ToArray();

    public static Camera main => allCameras.FirstOrDefault(camera => camera.gameObject.tag == "MainCamera");

    // Nothing renders here, so no camera is ever the one currently rendering.
    public static Camera current => null;

    public bool stereoEnabled { get; set; }

    public int cullingMask { get; set; } = -1;
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;

    public Bounds bounds { get; set; }
}

public class SkinnedMeshRenderer : Renderer
{
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>
    /// Stored and settable here; Unity's Collider.bounds is read-only and computed from the
    /// collider's shape and transform.
    /// </summary>
    public Bounds bounds { get; set; }
}

public enum HumanBodyBones
{
    Head = 10
}

public class Animator : Behaviour
{
    private readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();

    /// <summary>
    /// True once any bone is set here; in Unity it tells whether the animator's avatar is humanoid.
    /// </summary>
    public bool isHuman => _bones.Count > 0;

    public Transform GetBoneTransform(HumanBodyBones bone)
    {
        return _bones.TryGetValue(bone, out Transform transform) ? transform : null;
    }

    // The host's part: in the engine, bones come from the humanoid avatar.
    public void SetBoneTransform(HumanBodyBones bone, Transform transform)
    {
        _bones[bone] = transform;
    }
}

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera,
    WorldSpace
}

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }

    public Camera worldCamera { get; set; }

    public bool overrideSorting { get; set; }

    public int sortingOrder { get; set; }
}

public class CanvasRenderer : Component
{
}
