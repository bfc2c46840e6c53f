// Stand-in for UnityEngine.Ray and RaycastHit: nothing reads a ray, so it keeps nothing; no physics scene fills a hit.
namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) { }
    }

    public struct RaycastHit
    {
        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public float distance { get; }
    }
}
