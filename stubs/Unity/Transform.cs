// Stand-in for Unity's engine: Transform, a real hierarchy whose world values go through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation; Unity derives lossyScale from
        /// the world matrix, so with a rotation between unevenly scaled levels the two give
        /// different values.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward => rotation * Vector3.forward;

        // A point in this transform's space, to world space: scale, rotate, move, then the parent's turn.
        public Vector3 TransformPoint(Vector3 point)
        {
            var p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(m_localRotation) * (p - m_localPosition), m_localScale);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;
        static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays) => SetParent(parent, worldPositionStays, true);

        // With worldPositionStays the world position, rotation and scale are kept; otherwise the local ones.
        internal void SetParent(Transform parent, bool worldPositionStays, bool notify)
        {
            if (parent == m_parent) return;
            for (var p = parent; p != null; p = p.m_parent) if (p == this) return;
            var pos = position; var rot = rotation; var scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                m_localScale = parent == null ? scale : Divide(scale, parent.lossyScale);
            }
            if (!notify) return;
            if (was && !gameObject.activeInHierarchy) gameObject.SendDeactivated();
            else if (!was && gameObject.activeInHierarchy) gameObject.SendActivated();
        }
    }
}
