// Stand-in for Unity's engine: UnityEngine.Object, with Destroy, Instantiate and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    // The base of everything the engine owns. A destroyed object compares equal to null and
    // converts to false, as in Unity.
    public class Object
    {
        string m_name = "";
        internal bool destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal Object ShallowCopy() => (Object)MemberwiseClone();
        // A copy of a plain object (a material, a clip); Material overrides it to copy its values.
        internal virtual Object CloneSelf() => ShallowCopy();

        // Destroy works at once here: OnDestroy runs before the call returns.
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj is Component c) c.DestroyComponent();
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, (position, rotation));

        // Copies the whole hierarchy of a GameObject (or of a component's GameObject), points the
        // copied fields that refer inside it at the copies, then wakes the copy's behaviours.
        static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original.CloneSelf();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) root.transform.SetParent(parent, worldStays, false);
            if (pose.HasValue) { root.transform.position = pose.Value.pos; root.transform.rotation = pose.Value.rot; }
            root.SendActivated();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.m_localPosition = src.transform.m_localPosition;
            go.transform.m_localRotation = src.transform.m_localRotation;
            go.transform.m_localScale = src.transform.m_localScale;
            foreach (var comp in src.m_components)
            {
                if (comp is Transform) continue;
                var c = (Component)comp.ShallowCopy();
                c.owner = go;
                if (c is MonoBehaviour mb) mb.awoken = mb.started = false;
                go.m_components.Add(c);
                map[comp] = c;
            }
            foreach (var child in src.transform.m_children)
            {
                var copy = CloneTree(child.gameObject, map).transform;
                copy.m_parent = go.transform;
                go.transform.m_children.Add(copy);
            }
            return go;
        }

        // Like Unity's copy: each field is copied, arrays and List<T> get their own copies, objects
        // of [Serializable] classes are copied too, and references into the source hierarchy are
        // pointed at the copies. Fields Unity does not copy (readonly, [NonSerialized], events and
        // delegates, dictionaries and sets) get what a new instance's constructor gives them.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            object fresh;
            try { fresh = Activator.CreateInstance(c.GetType(), true); } catch (Exception) { fresh = null; }
            CopyFields(c, fresh, typeof(Component), map, 0);
        }

        static void CopyFields(object target, object fresh, Type stop, Dictionary<Object, Object> map, int depth)
        {
            for (var t = target.GetType(); t != stop && t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(target);
                    if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) continue;
                    if (f.IsInitOnly || f.IsNotSerialized || value is Delegate || value is IEnumerable && !(value is Array) && !IsList(value.GetType()))
                    {
                        if (fresh != null) f.SetValue(target, f.GetValue(fresh));
                    }
                    else f.SetValue(target, Copy(value, map, depth));
                }
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (value == null || depth > 8) return value;
            if (value is Array a && a.Rank == 1)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && IsList(value.GetType()))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var e in list) copy.Add(Copy(e, map, depth + 1));
                return copy;
            }
            var type = value.GetType();
            if (!type.IsClass || !type.IsSerializable || type.Assembly == typeof(object).Assembly) return value;
            var clone = Shallow.Invoke(value, null);
            CopyFields(clone, null, typeof(object), map, depth + 1);
            return clone;
        }

        static readonly MethodInfo Shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // Live components of type T on active objects (GameObjects themselves when T is GameObject).
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false);
        /// <summary>
        /// The sort mode is ignored in this stub, so results always come in creation order, unlike
        /// Unity, which sorts by instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false);

        static T[] Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.Live.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.m_components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
