// Stand-in for UnityEngine.Mesh and MeshFilter: arrays kept (reads return copies, as Unity's do; colours are never read, so not kept); `mesh` makes the per-filter instance.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector2[] m_Uv2 = new Vector2[0];

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = Copy(value); RecalculateBounds(); } }
        /// <summary>
        /// Indices are not checked against the vertex count; Unity rejects out-of-range ones with
        /// an error.
        /// </summary>
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = Copy(value); } }
        public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = Copy(value); } }
        public Vector2[] uv2 { get { return (Vector2[])m_Uv2.Clone(); } set { m_Uv2 = Copy(value); } }
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetColors(List<Color> inColors) { }
        /// <summary>
        /// Submesh ignored; Unity keeps one triangle list per submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }
        public void MarkDynamic() { }

        public void Clear()
        {
            m_Vertices = new Vector3[0]; m_Triangles = new int[0]; m_Uv = new Vector2[0]; m_Uv2 = new Vector2[0];
            bounds = new Bounds();
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        internal Mesh Copy()
        {
            return new Mesh { name = name, m_Vertices = m_Vertices, m_Triangles = m_Triangles, m_Uv = m_Uv, m_Uv2 = m_Uv2, bounds = bounds };
        }
    }

    public sealed class MeshFilter : Component
    {
        [NonSerialized] Mesh m_Instance;

        public Mesh sharedMesh { get; set; }

        // The first read copies the shared mesh into an instance owned by this filter.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) return null;
                if (!ReferenceEquals(sharedMesh, m_Instance))
                {
                    m_Instance = sharedMesh.Copy();
                    m_Instance.name = sharedMesh.name + " Instance";
                    sharedMesh = m_Instance;
                }
                return m_Instance;
            }
            set { sharedMesh = value; }
        }
    }
}
