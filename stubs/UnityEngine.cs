// Stand-in for UnityEngine's object model: objects that compare false once destroyed, game objects
// with components, a transform hierarchy with real local and world transforms, behaviours, time,
// screen, cursor and the enums the plug-in names. Destroy acts at once and calls OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TextureFormat { RGBA32 = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object : Il2CppObjectBase
    {
        static int lastId;
        static readonly Dictionary<nint, Object> live = new();
        readonly int id = ++lastId;
        bool destroyed;

        public string name { get; set; } = "";

        public Object() => live.Add(id, this);

        public int GetInstanceID() => id;
        /// <summary>The native handle: here the instance id, valid until the object is destroyed.</summary>
        public nint GetCachedPtr() => destroyed ? 0 : id;
        internal static T FromPtr<T>(nint ptr) where T : Object => live.TryGetValue(ptr, out var o) ? o as T : null;

        public static implicit operator bool(Object o) => o is { destroyed: false };
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;

        protected virtual void OnDestroyed() { }

        public static void Destroy(Object target)
        {
            if (!target) return;
            target.destroyed = true;
            live.Remove(target.id);
            target.OnDestroyed();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when another scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Copies only this object's fields, so a copied GameObject shares its components and
            // transform with the original, unlike Unity, which clones the whole hierarchy with new
            // components.
            var copy = (T)original.MemberwiseClone();
            typeof(Object).GetField(nameof(id), BindingFlags.NonPublic | BindingFlags.Instance).SetValue(copy, ++lastId);
            live.Add(copy.id, copy);
            return copy;
        }

        /// <summary>Live components of the type (or its subclasses) on active objects, in creation order.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode mode) =>
            live.Values.OrderBy(o => o.id).Where(o => type.Managed.IsInstanceOfType(o) &&
                (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name, params Il2CppSystem.Type[] components)
        {
            this.name = name;
            transform = components.Any(t => t.Managed == typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t.Managed)))
                Attach((Component)Create(type.Managed));
        }

        public GameObject() : this("New Game Object") { }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        static object Create(Type type) => type.GetConstructor(Type.EmptyTypes) is { } plain
            ? plain.Invoke(null) : Activator.CreateInstance(type, (nint)0);

        Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Only constructs the component here; Unity also calls Awake, and OnEnable on an active
        /// object, during AddComponent.
        /// </summary>
        public T AddComponent<T>() where T : Component => (T)Attach((Component)Create(typeof(T)));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            transform.GetComponentsInChildren<T>(includeInactive);

        protected override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            transform.GetComponentsInChildren<T>(includeInactive);

        protected override void OnDestroyed()
        {
            if (this is Transform) return;
            gameObject.components.Remove(this);
            GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here; in Unity, setting it calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) { }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 position = worldPositionStays ? this.position : default, scale = worldPositionStays ? lossyScale : default;
            Quaternion rotation = worldPositionStays ? this.rotation : default;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
            var parentScale = value ? value.lossyScale : Vector3.one;
            localScale = new(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }

        public Matrix4x4 localToWorldMatrix => parent
            ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
            : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale
        {
            get
            {
                var s = parent ? parent.lossyScale : Vector3.one;
                return new(s.x * localScale.x, s.y * localScale.y, s.z * localScale.z);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>Finds a child by name; a path with slashes descends one level per part.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
                if ((current = current.children.FirstOrDefault(c => c && c.name == part)) == null) return null;
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }

        internal IEnumerable<Transform> Hierarchy() =>
            new[] { this }.Concat(children.Where(c => c).SelectMany(c => c.Hierarchy()));

        internal Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            Hierarchy().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).Where(c => c).ToArray();
    }

    /// <summary>Set by the host each frame.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 1 / 60f;
        public static float unscaledDeltaTime { get; set; } = 1 / 60f;
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with fixed defaults, in this stub; in Unity both are read-only and report the
        /// actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Version strings the host may set; none are known without a game.</summary>
    public static class Application
    {
        public static string version { get; set; }
        public static string unityVersion { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed value here, unlike Unity, where it depends on the graphics device.
        /// </summary>
        public static int maxTextureSize => 16384;
    }
}
