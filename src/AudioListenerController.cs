/*
 * Each LateUpdate, places the listener above the camera's target at 40% of the camera's height
 * offset, facing the way the camera looks on the ground plane.
 */
using UnityEngine;

public class AudioListenerController : MonoBehaviour {
    void Awake()
    {
    }

    void LateUpdate()
    {
        if (CameraController.Instance != null && CameraController.Instance.target != null)
        {
            transform.position = CameraController.Instance.target.position + new Vector3(0f, CameraController.Instance.offset.y * 0.4f, 0f);
            Vector3 forward = CameraController.Instance.transform.forward;
            forward.y = 0f;
            forward.Normalize();

            // The listener looks straight down with the flattened camera forward as its up vector,
            // so its right axis matches the camera's right.
            transform.rotation = Quaternion.LookRotation(-Vector3.up, forward);
        }
    }

}
