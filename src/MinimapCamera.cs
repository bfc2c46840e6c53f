/*
 * Each frame, places this camera 30 units above the player car, looking straight down, with the
 * top of the map turned toward the main camera's horizontal facing.
 */
using UnityEngine;

public class MinimapCamera : MonoBehaviour
{
    private void Start()
    {
        GetComponent<Camera>().enabled = true;
    }

    // Update is called once per frame
    void Update()
    {
        ArcadeCarController car = GameManager.Instance.PlayerCar;
        if (car != null)
        {
            Vector3 pos = car.transform.position;
            pos.y += 30;
            transform.position = pos;

            // Negating the follow offset and zeroing its height gives a flat forward direction,
            // which is then passed to LookRotation as the view's up axis.
            Vector3 fwd = -CameraController.Instance.offset;
            fwd.y = 0;
            fwd.Normalize();

            transform.rotation = Quaternion.LookRotation(Vector3.down, fwd);
        }
    }
}
