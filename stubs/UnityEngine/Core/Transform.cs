// Stand-in for UnityEngine.Transform: the parent/child tree with local position, rotation and scale; world values are derived.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = new Quaternion(0, 0, 0, 1);
        Vector3 m_LocalScale = new Vector3(1, 1, 1);

        internal Transform() { }

        internal virtual void CopyValues(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition; m_LocalRotation = other.m_LocalRotation; m_LocalScale = other.m_LocalScale;
        }

        // Takes the other transform's place in the tree (RectTransform replacing a Transform).
        internal void TakePlaceOf(Transform other)
        {
            CopyValues(other);
            m_Parent = other.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(other)] = this;
            m_Children.AddRange(other.m_Children);
            foreach (var c in m_Children) c.m_Parent = this;
            other.m_Children.Clear();
        }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount { get { return m_Children.Count; } }
        public Transform GetChild(int index) { return m_Children[index]; }
        public IEnumerator GetEnumerator() { for (int i = 0; i < m_Children.Count; i++) yield return m_Children[i]; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            for (var a = p; a != null; a = a.m_Parent) if (a == this) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;
            if (m_Parent != null) { m_GameObject.m_Scene = root.m_GameObject.m_Scene; m_Parent.m_Children.Remove(this); }
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? new Vector3(1, 1, 1) : p.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != m_GameObject.activeInHierarchy) Lifecycle.RefreshTree(m_GameObject);
        }

        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, while Unity reorders scene roots too.
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(System.Math.Max(0, System.Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : Mul(m_Parent.rotation, m_LocalRotation); }
            set { m_LocalRotation = m_Parent == null ? value : Mul(Inv(m_Parent.rotation), value); }
        }
        public Vector3 lossyScale
        {
            // This is multiplied per axis, ignoring rotation, while Unity derives it from the
            // world matrix, so the results differ under rotated, non-uniformly scaled parents.
            get { var s = m_Parent == null ? new Vector3(1, 1, 1) : m_Parent.lossyScale; return new Vector3(s.x * m_LocalScale.x, s.y * m_LocalScale.y, s.z * m_LocalScale.z); }
        }

        public Vector3 forward { get { return Rot(rotation, new Vector3(0, 0, 1)); } }
        public Vector3 right { get { return Rot(rotation, new Vector3(1, 0, 0)); } }
        public Vector3 up { get { return Rot(rotation, new Vector3(0, 1, 0)); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            var s = m_LocalScale;
            var v = Add(Rot(m_LocalRotation, new Vector3(p.x * s.x, p.y * s.y, p.z * s.z)), m_LocalPosition);
            return m_Parent == null ? v : m_Parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            var v = Rot(Inv(m_LocalRotation), new Vector3(p.x - m_LocalPosition.x, p.y - m_LocalPosition.y, p.z - m_LocalPosition.z));
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) { return Rot(rotation, d); }
        public Vector3 InverseTransformDirection(Vector3 d) { return Rot(Inv(rotation), d); }

        public void Rotate(Vector3 eulers) { m_LocalRotation = Mul(m_LocalRotation, Quaternion.Euler(eulers)); }
        public void LookAt(Vector3 worldPosition)
        {
            var p = position;
            var d = new Vector3(worldPosition.x - p.x, worldPosition.y - p.y, worldPosition.z - p.z);
            if (d.x != 0 || d.y != 0 || d.z != 0) rotation = Quaternion.LookRotation(d);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Vector3 o = TransformPoint(new Vector3(0, 0, 0));
                Vector3 x = TransformPoint(new Vector3(1, 0, 0)), y = TransformPoint(new Vector3(0, 1, 0)), z = TransformPoint(new Vector3(0, 0, 1));
                var m = new Matrix4x4();
                m.m00 = x.x - o.x; m.m10 = x.y - o.y; m.m20 = x.z - o.z;
                m.m01 = y.x - o.x; m.m11 = y.y - o.y; m.m21 = y.z - o.z;
                m.m02 = z.x - o.x; m.m12 = z.y - o.y; m.m22 = z.z - o.z;
                m.m03 = o.x; m.m13 = o.y; m.m23 = o.z; m.m33 = 1;
                return m;
            }
        }

        static float Div(float a, float b) { return b == 0 ? 0 : a / b; }
        static Vector3 Add(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        static Quaternion Inv(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
        static Quaternion Mul(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        static Vector3 Rot(Quaternion q, Vector3 v)
        {
            float tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + (q.y * tz - q.z * ty), v.y + q.w * ty + (q.z * tx - q.x * tz), v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }
}
