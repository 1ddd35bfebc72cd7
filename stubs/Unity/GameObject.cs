// Stand-in for Unity's engine: GameObject, Component, Behaviour, MonoBehaviour and the messages (Awake, Update, ...).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        bool m_dying;

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        // A new object is live at once: it is in the registry that FindObjectsOfType and Engine.Reset use.
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { owner = this };
            m_components.Add(transform);
            Engine.Live.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was && !activeInHierarchy) SendDeactivated();
            else if (!was && activeInHierarchy) SendActivated();
        }

        // Awake (once) or OnEnable for the behaviours of an object that has just become active, then its children.
        internal void SendActivated()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && activeInHierarchy)
                {
                    if (!mb.awoken) mb.Wake();
                    else if (mb.enabled) mb.Send("OnEnable");
                }
            foreach (var child in transform.m_children.ToArray()) child.gameObject.SendActivated();
        }

        internal void SendDeactivated()
        {
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb && mb.awoken && mb.enabled && !mb.destroyed) mb.Send("OnDisable");
            foreach (var child in transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) child.gameObject.SendDeactivated();
        }

        // Children first, then this object's components (OnDisable, OnDestroy), then it leaves its parent and the registry.
        internal void DestroyTree(bool top)
        {
            if (m_dying || destroyed) return;
            m_dying = true;
            bool active = activeInHierarchy;
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyTree(false);
            for (int i = m_components.Count - 1; i >= 0; i--)
                if (i < m_components.Count) m_components[i].Teardown(active);
            if (top && transform.m_parent != null) transform.m_parent.m_children.Remove(transform);
            Engine.Live.Remove(this);
            destroyed = transform.destroyed = true;
        }

        // AddComponent runs Awake (and OnEnable) at once when the object is active in the hierarchy.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
                throw new ArgumentException("AddComponent cannot add " + type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        /// <summary>
        /// Any T is looked up here, and a type that no component can be gives default; Unity throws
        /// an ArgumentException unless T is a Component type or an interface.
        /// </summary>
        public T GetComponent<T>() { foreach (var c in m_components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_components) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { var list = new List<T>(); foreach (var c in m_components) if (c is T t) list.Add(t); return list.ToArray(); }

        // Depth first, this object first. Without includeInactive only active objects are searched.
        public T GetComponentInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray(); }

        void Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components)
                if (c is T t) { into.Add(t); if (firstOnly) return; }
            foreach (var child in transform.m_children)
            {
                child.gameObject.Collect(into, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        // This object first, then up through the parents.
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_components) if (c is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);

        // Destroying a component runs its OnDisable and OnDestroy and takes it off its object.
        internal void DestroyComponent()
        {
            Teardown(owner != null && owner.activeInHierarchy);
            owner?.m_components.Remove(this);
        }

        internal void Teardown(bool active)
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb && mb.awoken)
            {
                mb.awoken = false;
                if (active && mb.enabled) mb.Send("OnDisable");
                mb.Send("OnDestroy");
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        // Switching a woken behaviour on an active object sends OnEnable or OnDisable.
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject != null && gameObject.activeInHierarchy)
                    mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void Wake()
        {
            awoken = true;
            Send("Awake");
            if (enabled && !destroyed && gameObject.activeInHierarchy) Send("OnEnable");
        }

        // Whether the frame's script systems call this behaviour.
        internal bool Runs => awoken && !destroyed && enabled && gameObject.activeInHierarchy;

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var found)) return found;
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Messages[(type, message)] = found;
            }
        }

        // Calls a message method found by name, public or private; an exception it throws is
        // logged through Debug.LogException, as Unity does.
        internal void Send(string message)
        {
            var method = FindMessage(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
