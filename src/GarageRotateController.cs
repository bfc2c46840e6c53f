/*
 * Turns a target around its Y axis from one-finger horizontal drags, with inertia after release
 * and a slow idle spin. Update passes touch phases to StartRotate, DoRotate and EndRotate, which
 * share the last touch position, a rotating flag, a cache of recent drag deltas and a timer.
 * Update then eases the shared speed and applies it to the target every frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class GarageRotateController : MonoBehaviour {

    public Transform target;
    public float rotateSpeed = 100;
    public float defaultSpeed = 10;
    private float currentSpeed;

    private Vector3 oldPosition;
    private bool rotating;
    private float rotateTimer;

    List<float> inputCache = new List<float>();

    int inputCacheSize = 5;

    void Start() {

    }

    void Update() {

        // Only the first touch is read. A drag can start only when it does not begin over a UI
        // element, but move and end phases are handled wherever the finger is.
        for (int i = 0; i < Mathf.Min(Input.touchCount, 1); ++i) {
            Touch touch = Input.touches[i];
            if (!EventSystem.current.IsPointerOverGameObject(touch.fingerId)) {

                if (touch.phase == TouchPhase.Began) {
                    StartRotate(touch.position);
                }
            }

            if (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary) {
                DoRotate(touch.position);
            }

            if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) {
                EndRotate();
            }
        }
        if (!rotating)
            rotateTimer -= Time.deltaTime;
        // rotateTimer is set to 3 on press and on release, and counts down only while no drag is
        // held. For 3 seconds after release the speed decays toward zero; after that it eases
        // toward defaultSpeed / 100, which is 0.1 by default and, with rotateSpeed 100, 10 degrees
        // per frame.
        if (rotateTimer < 0)
            currentSpeed = Mathf.Lerp(currentSpeed, defaultSpeed / 100f, Time.deltaTime);
        else
            currentSpeed = Mathf.Lerp(currentSpeed, 0, Time.deltaTime * 4f);

        target.Rotate(new Vector3(0, currentSpeed * rotateSpeed, 0));
    }

    public void StartRotate(Vector2 position) {

        inputCache.Clear();

        oldPosition = position;
        rotating = true;
        rotateTimer = 3;


    }

    public void DoRotate(Vector2 position) {

        if (rotating) {
            Vector3 finalPos = position;
            // This is the fraction of the screen width moved since the last sample, positive for a
            // leftward drag. For example, 54 px left on a 1080 px screen gives 0.05, or 5 degrees
            // per frame at rotateSpeed 100.
            float dir = (oldPosition.x - finalPos.x) / Screen.width;


            inputCache.Add(dir);

            if (inputCache.Count > inputCacheSize) {
                inputCache.RemoveAt(0);
            }

            oldPosition = finalPos;
            currentSpeed = dir;

        }

    }

    public void EndRotate() {
        if (rotating) {
            float totalInertiaSpeed = 0;

            // The release speed is the mean of up to the last 5 drag deltas. If the cache is empty
            // it stays 0.
            for (int i = 0; i < inputCache.Count; ++i) {
                totalInertiaSpeed += inputCache[i];
            }

            if (inputCache.Count > 0)
                totalInertiaSpeed /= inputCache.Count;

            currentSpeed = totalInertiaSpeed;
            rotating = false;

            rotateTimer = 3;
        }
    }
}
