/*
 * Garage camera that swings on a small ellipse around a smoothed origin while looking at a
 * smoothed target. When the menu state changes it switches between the normal garage pair of
 * transforms and the paint pair, used for paint and upgrade, and the current values ease toward
 * them each frame.
 */
using UnityEngine;

public class GarageCameraController : MonoBehaviour {
    public static GarageCameraController Instance = null;
    public Transform target;
    public Transform origin;
    public float radius = 1.5f;
    private float timer = 0f;
    private GarageCameraPositions cameraPositions;
    private Vector3 currentTarget;
    private Vector3 currentOrigin;
    private Vector3 currentUp;

    MenuState oldState = MenuState.MAINMENU;

	void Awake () {
        Instance = this;
        cameraPositions = GetComponent<GarageCameraPositions>();

        currentTarget = target.position;
        currentOrigin = origin.position;
        currentUp = target.up;

    }
    
	void Update () {
        MenuState state = MenuStateController.Instance.GetMenuState();
        // Other states keep the last chosen pair.
        if (state != oldState) {
            if (state == MenuState.GARAGE) {
                target = cameraPositions.normalTarget;
                origin = cameraPositions.normalPosition;
            } else if (state == MenuState.PAINT || state == MenuState.UPGRADE) {
                target = cameraPositions.paintTarget;
                origin = cameraPositions.paintPosition;
            }
            oldState = state;
        }
        
        transform.rotation = Quaternion.LookRotation(currentTarget - transform.position, currentUp.normalized);

        timer += Time.deltaTime * 0.5f;
        // Ellipse in world x and y: half-width 0.75 and half-height 0.6 with the default radius
        // 1.5, one turn about every 12.6 seconds since timer grows by half a unit per second.
        transform.position = currentOrigin + new Vector3(Mathf.Cos(timer) * radius * 0.5f, Mathf.Sin(timer) * radius * 0.4f, 0f);

        // Smoothing runs after the pose is set, so the camera uses the previous frame's eased
        // values.
        currentOrigin = Vector3.Lerp(currentOrigin, origin.position, Time.deltaTime * 3f);
        currentTarget = Vector3.Lerp(currentTarget, target.position, Time.deltaTime * 3f);
        currentUp = Vector3.Lerp(currentUp, target.up, Time.deltaTime * 2f);       
    }
}
