using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mesh built from lists that are edited in place; lists flagged dirty are copied into the
/// MeshFilter's mesh in LateUpdate.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public class DynamicMesh : MonoBehaviour
{
    public List<Vector3> vertices = new List<Vector3>();
    public List<Color> colors = new List<Color>();
    public List<int> indices = new List<int>();

    public bool verticesDirty;
    public bool colorsDirty;
    public bool trianglesDirty;

    Mesh mesh;

    void Awake()
    {
        mesh = new Mesh();
        mesh.MarkDynamic();
        GetComponent<MeshFilter>().mesh = mesh;
    }

    public void Clear()
    {
        vertices.Clear();
        colors.Clear();
        indices.Clear();
        mesh.Clear();
        verticesDirty = colorsDirty = trianglesDirty = false;
    }

    void LateUpdate()
    {
        if (verticesDirty)
        {
            mesh.SetVertices(vertices);
            mesh.RecalculateBounds();
            verticesDirty = false;
        }
        if (colorsDirty)
        {
            mesh.SetColors(colors);
            colorsDirty = false;
        }
        if (trianglesDirty)
        {
            mesh.SetTriangles(indices, 0);
            trianglesDirty = false;
        }
    }
}
