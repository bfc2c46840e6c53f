/*
 * A plane in normal-and-distance form, where distance is the dot product of the normal with a
 * point on the plane.
 */
using UnityEngine;

namespace RaycastPrecalc
{
    [System.Serializable]
    public class MyPlane
    {
        public Vector3 normal;
        public float distance;

        public MyPlane(Vector3 normal, Vector3 point)
        {
            this.normal = normal;
            distance = Vector3.Dot(normal, point);
        }
    }
}
