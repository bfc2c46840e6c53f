/*
 * An axis-aligned box stored as a minimum corner (position) and a maximum corner (positionMax).
 * Init collapses the box onto one point and Encapsulate grows it to include further points.
 * Intersect and Contains then test overlap and membership using inclusive bounds.
 */
using UnityEngine;

namespace RaycastPrecalc
{
    [System.Serializable]
    public class MyRect
    {
        [SerializeField]
        public Vector3 position;
        [SerializeField]
        public Vector3 positionMax;

        public MyRect()
        {
            
        }

        /// <summary>
        /// Call this before Encapsulate: a new box spans only the origin, so growing it without
        /// Init would keep (0,0,0) inside.
        /// </summary>
        public void Init(Vector3 point)
        {
            positionMax.x = position.x = point.x;
            positionMax.y = position.y = point.y;
            positionMax.z = position.z = point.z;
        }

        public Vector3 GetPosition()
        {
            return position;
        }

        public Vector3 GetPositionMax()
        {
            return positionMax;
        }

        public Vector3 GetSize()
        {
            // Abs keeps each size non-negative. For example, min (1,0,2) and max (4,3,2) give
            // (3,3,0).
            return new Vector3(Mathf.Abs(positionMax.x - position.x), Mathf.Abs(positionMax.y - position.y), Mathf.Abs(positionMax.z - position.z));
        }

        /// <summary>
        /// Each axis is widened on its own. For example, box (0,0,0)-(1,1,1) with point (2,-1,0.5)
        /// becomes (0,-1,0)-(2,1,1).
        /// </summary>
        public void Encapsulate(Vector3 point)
        {
            if (point.x < position.x)
            {
                position.x = point.x;
            }

            if (point.y < position.y)
            {
                position.y = point.y;
            }

            if (point.z < position.z)
            {
                position.z = point.z;
            }

            if (point.x > positionMax.x)
            {
                positionMax.x = point.x;
            }

            if (point.y > positionMax.y)
            {
                positionMax.y = point.y;
            }

            if (point.z > positionMax.z)
            {
                positionMax.z = point.z;
            }
        }

        public bool Intersect(MyRect other)
        {
            // Boxes miss only when they are separated along some axis. The comparisons are strict,
            // so boxes whose faces merely touch count as intersecting.
            if
            (
                other.position.x > positionMax.x ||
                other.positionMax.x < position.x ||
                other.positionMax.y < position.y ||
                other.position.y > positionMax.y ||
                other.positionMax.z < position.z ||
                other.position.z > positionMax.z
            )
            {
                return false;
            }

            return true;
        }

        public bool Contains(Vector3 point)
        {
            if (point.x >= position.x && point.x <= positionMax.x && point.y >= position.y && point.y <= positionMax.y && point.z >= position.z && point.z <= positionMax.z)
            {
                return true;
            }

            return false;
        }
    }
}
