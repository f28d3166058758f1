// Stand-in for the Unity engine, which is not served: objects, game objects, components and the
// transform hierarchy, with only the members that the plugin and the game stand-in call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects, game objects, components and transforms, kept in a live list. A destroyed object
    /// tests false as a bool, but this stub does not override ==, so obj == null stays false after
    /// Destroy, unlike Unity.
    /// </summary>
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }

        /// <summary>A destroyed object compares false, as in the engine.</summary>
        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and the removal from the parent.
        /// Unity defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.Release(); }

        /// <summary>Live components on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        private protected virtual void Release() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        private bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; transform = Attach(new Transform()); live.Add(this); }

        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unity sends OnEnable and OnDisable when this changes; this stub does not.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>As the engine does, a new MonoBehaviour is woken at once.</summary>
        public T AddComponent<T>() where T : Component, new() { var component = Attach(new T()); (component as MonoBehaviour)?.Send("Awake"); return component; }

        private T Attach<T>(T component) where T : Component { component.gameObject = this; components.Add(component); return component; }

        /// <summary>Children go first, then every component; the object leaves its parent.</summary>
        private protected override void Release()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            base.Release(); live.Remove(this); transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Walk(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        private protected override void Release() { base.Release(); gameObject.components.Remove(this); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Calls the engine message of that name (Awake, Update, OnDestroy) where the class declares one, private ones too.</summary>
        internal void Send(string message)
        {
            var type = GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // Only Awake, Update and OnDestroy are ever sent here. Start, OnEnable and OnDisable
            // never run, unlike in Unity.
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private protected override void Release() { Send("OnDestroy"); base.Release(); }
    }

    /// <summary>Position, rotation and scale relative to the parent, composed through the whole parent chain.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }

        public Vector3 position { get => parent ? parent.TransformPoint(localPosition) : localPosition; set => localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => parent ? parent.rotation * localRotation : localRotation; set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parent?.children.Remove(this); parent = newParent; newParent?.children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }

        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in children.ToArray()) foreach (var t in child.Walk(includeInactive)) yield return t;
        }
    }
}
