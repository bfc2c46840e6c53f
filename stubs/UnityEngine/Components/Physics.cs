// Stand-in for UnityEngine's physics types (Collider, Rigidbody, Collision, Physics): values kept, plain kinematics; no physics engine, raycasts hit nothing.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World-space box around the collider's local shape.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = m.MultiplyPoint3x4(c);
                    min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                    max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal virtual Bounds LocalBounds() { return new Bounds(); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() { return new Bounds(Vector3.zero, size); }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds() { return sharedMesh != null ? sharedMesh.bounds : new Bounds(); }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; }
        public Vector3 normal { get; }
        public Collider otherCollider { get; }
    }

    // No physics engine makes these.
    public class Collision
    {
        public ContactPoint[] contacts { get; } = new ContactPoint[0];
        public Vector3 impulse { get; }
        public Vector3 relativeVelocity { get; }
        /// <summary>
        /// Always null here; Unity gives the game object that was hit.
        /// </summary>
        public GameObject gameObject { get { return null; } }
    }

    // Forces change the velocities at once by Unity's ForceMode rules; nothing integrates them into motion.
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        /// <summary>
        /// A unit tensor unless set; Unity computes it from the colliders and mass.
        /// </summary>
        public Vector3 inertiaTensor { get; set; } = Vector3.one;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        /// <summary>
        /// Zero here; Unity recomputes the centre from the attached colliders.
        /// </summary>
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        /// <summary>
        /// Moves at once; Unity moves the body during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) { this.position = position; }
        public void MoveRotation(Quaternion rot) { rotation = rot; }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        }

        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) velocity += Change(force, mass, mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode) { AddTorque(rotation * torque, mode); }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            // The inertia tensor is taken along the body's axes.
            Quaternion r = rotation;
            Vector3 local = Quaternion.Inverse(r) * torque;
            Vector3 i = inertiaTensor;
            bool perMass = mode == ForceMode.Force || mode == ForceMode.Impulse;
            if (perMass) local = new Vector3(Div(local.x, i.x), Div(local.y, i.y), Div(local.z, i.z));
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) local *= Time.fixedDeltaTime;
            angularVelocity += r * local;
        }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        static Vector3 Change(Vector3 f, float mass, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return f / mass * Time.fixedDeltaTime;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            return false;
        }

        public static bool Linecast(Vector3 start, Vector3 end) { return false; }
    }
}
