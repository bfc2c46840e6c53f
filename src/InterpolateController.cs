/*
 * Smooths a visual transform between physics steps. Each FixedUpdate stores the target's pose,
 * read from its Rigidbody when the rigidbody flag is set. Each LateUpdate blends from that stored
 * pose toward the target's current pose, by how far the frame time has run past the last fixed
 * step. While skip is set, it copies the target's transform pose directly until the next
 * FixedUpdate clears the flag. The target defaults to the parent transform.
 */
using UnityEngine;

public class InterpolateController : MonoBehaviour
{
    public Transform target;
    public bool interpolate = true;
    private Vector3 interpolatePositionFrom;
    private Quaternion interpolateRotationFrom;
    public bool rigidbody;
    public bool skip;

    private Rigidbody rb;
    private float t;
    private Vector3 targetPos;
    private Quaternion targetRot;

    private void Start()
    {
        if (target == null)
        {
            target = transform.parent;
        }
    }

    void FixedUpdate()
    {
        if (interpolate)
        {
            skip = false;
            if (rigidbody)
            {
                if (rb == null)
                {
                    // The Rigidbody is looked up once, on first use, from the target.
                    rb = target.GetComponent<Rigidbody>();
                }
                interpolatePositionFrom = rb.position;
                interpolateRotationFrom = rb.rotation;
            }
            else
            {
                interpolatePositionFrom = target.position;
                interpolateRotationFrom = target.rotation;
            }
        }
    }

    void LateUpdate()
    {
        if (interpolate)
        {
            // This is the fraction of a fixed step elapsed since the last one. With time 1.05,
            // fixedTime 1.04 and fixedDeltaTime 0.02, it gives 0.5.
            t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
            if (rigidbody)
            {
                if (rb == null)
                {
                    rb = target.GetComponent<Rigidbody>();
                }
                targetPos = rb.position;
                targetRot = rb.rotation;
            }
            else
            {
                targetPos = target.position;
                targetRot = target.rotation;
            }
            if (skip)
            {
                // Skipping reads the target's transform, not its Rigidbody.
                transform.position = target.transform.position;
                transform.rotation = target.transform.rotation;
            }
            else
            {
                transform.position = Vector3.Lerp(interpolatePositionFrom, targetPos, t);
                transform.rotation = Quaternion.Slerp(interpolateRotationFrom, targetRot, t);
            }
        }
    }

    public void ResetPosition()
    {
        // Snaps to the parent's origin and points both blend ends here, so the next LateUpdate
        // does not drag from the old stored position.
        transform.localPosition = Vector3.zero;
        interpolatePositionFrom = transform.position;
        targetPos = transform.position;
    }

    public void ResetRotation()
    {
        // Snaps to the parent's orientation and points both blend ends here, so the next frame
        // does not rotate from the old stored rotation.
        transform.localRotation = Quaternion.identity;
        interpolateRotationFrom = transform.rotation;
        targetRot = transform.rotation;
    }
}
