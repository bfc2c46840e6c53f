using UnityEngine;

namespace RaycastPrecalc
{
    /// <summary>
    /// The nearest triangle a precalculated raycast hit; distance is a fraction of the ray.
    /// </summary>
    public struct HitInfo
    {
        public int triangleID;
        public Vector3 normal;
        public Vector3 point;
        public float distance;
    }
}
