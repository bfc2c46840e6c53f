/*
 * After movement each frame, turns this object to share its target's forward direction; the target
 * defaults to the main camera.
 */
using UnityEngine;

public class FaceCamera : MonoBehaviour {
	public Transform targetTransform;
	void Start() {
		if (targetTransform == null) {
			targetTransform = Camera.main.transform;
		}
	}

	void LateUpdate () {

		this.transform.rotation = Quaternion.LookRotation(targetTransform.forward);
	}
}
