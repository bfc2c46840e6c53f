/*
 * Serializable per-triangle records: normal, index, bounding box, the indices of connected
 * triangles, plane distances and two edge planes. TriangleList holds a set of triangle indices
 * together with a track flag.
 */
using UnityEngine;
using System.Collections.Generic;

namespace RaycastPrecalc
{
    [System.Serializable]
    public class Triangle
    {
        public Vector3 normal;

        public int index;

        [SerializeField]
        public MyRect rect;

        [SerializeField]
        public List<int> connectedTriangles = new List<int>();

        public float pDistance;
        public float edgePlaneBCDistance;
        public float edgePlaneCADistance;

        public MyPlane edgePlaneBC;
        public MyPlane edgePlaneCA;

        public Triangle()
        {
        }
    }

    [System.Serializable]
    public class TriangleList
    {
        [SerializeField]
        public bool hasTrackProperty;

        [SerializeField]
        public int[] triangles;
    }
}
