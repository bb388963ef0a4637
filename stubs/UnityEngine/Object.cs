// Plain stand-in for the Unity engine: objects, components and their lifecycle, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        internal bool m_destroyed;
        internal bool m_keepOnLoad;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here: the object compares equal to null and its
        /// components are detached on return. Unity instead defers destruction until after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                go.DestroyTree();
                return;
            }
            if (obj is Component c && !(c is Transform))
            {
                c.DestroyComponent();
                return;
            }
            // A Transform reaches this line and is only flagged as destroyed while its object
            // stays. Unity refuses to destroy a Transform on its own.
            obj.m_destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object obj)
        {
            // A Component argument is ignored here. Unity applies the call to the component's
            // whole object.
            if (obj is GameObject go)
                go.m_keepOnLoad = true;
        }

        // Copies the component's whole object and returns the copy's matching component.
        public static T Instantiate<T>(T original, Transform parent) where T : Component
        {
            // Copy clones only this object's own components, not its child objects. Each clone is
            // a member-wise copy, so its references to other components still point into the
            // source. No Awake is run on the clones. Unity copies the full hierarchy, points
            // internal references at the copies and wakes active clones.
            GameObject source = original.gameObject;
            return (T)source.Copy(parent).m_components[source.m_components.IndexOf(original)];
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return StandInLoop.Objects.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components).OfType<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            m_components.Add(transform);
            StandInLoop.Objects.Add(this);
        }

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (activeInHierarchy)
                AwakeTree();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.Attach(this);
            m_components.Add(component);
            component.OnAdded();
            if (activeInHierarchy)
                (component as MonoBehaviour)?.AwakeOnce();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            if (type == PrimitiveType.Sphere)
                go.AddComponent<SphereCollider>();
            else
                go.AddComponent<BoxCollider>();
            return go;
        }

        private void AwakeTree()
        {
            foreach (MonoBehaviour mb in m_components.OfType<MonoBehaviour>().ToArray())
                mb.AwakeOnce();
            foreach (Transform child in transform.m_children.ToArray())
                if (child.gameObject.m_active)
                    child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            if (m_destroyed)
                return;
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform))
                    c.DestroyComponent();
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.DestroyTree();
            m_destroyed = true;
            transform.m_destroyed = true;
            transform.SetParent(null, true);
            StandInLoop.Objects.Remove(this);
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name + "(Clone)");
            copy.m_active = m_active;
            copy.layer = layer;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, true);
            foreach (Component c in m_components)
            {
                if (c is Transform)
                    continue;
                Component clone = c.CloneComponent();
                clone.Attach(copy);
                copy.m_components.Add(clone);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            name = go.name;
        }

        internal virtual void OnAdded() { }

        internal Component CloneComponent()
        {
            Component clone = (Component)MemberwiseClone();
            clone.OnCloned();
            return clone;
        }

        internal virtual void OnCloned() { }

        internal virtual void DestroyComponent()
        {
            if (m_destroyed)
                return;
            m_destroyed = true;
            gameObject.m_components.Remove(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this flag runs no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        internal override void OnCloned()
        {
            m_awoken = false;
            m_started = false;
        }

        internal void AwakeOnce()
        {
            if (m_awoken)
                return;
            m_awoken = true;
            StandInLoop.Call(this, "Awake");
        }

        internal override void DestroyComponent()
        {
            if (m_destroyed)
                return;
            if (m_awoken)
                StandInLoop.Call(this, "OnDestroy");
            StandInLoop.CancelInvokes(this, null);
            base.DestroyComponent();
        }

        public void Invoke(string methodName, float time) => StandInLoop.ScheduleInvoke(this, methodName, Time.time + time);

        public void CancelInvoke(string methodName) => StandInLoop.CancelInvokes(this, methodName);
    }

    public enum Space { World, Self }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        // World values are kept as they are; the parent only orders the hierarchy.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Quaternion turn = Quaternion.AngleAxis(angle, axis);
            rotation = relativeTo == Space.Self ? rotation * turn : turn * rotation;
        }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.Self ? rotation * translation : translation;
        }
    }
}
