/*
 * In LateUpdate the object's world rotation is first aimed at target. Its local rotation is then
 * set to a z-roll of offsetAngle minus the target's local yaw, and this later assignment replaces
 * the look rotation.
 */
using UnityEngine;

public class ShadowProjectorFollow : MonoBehaviour 
{
	public Transform target;
	public float offsetAngle;

	void Start()
	{
	}

	void Update()
	{

	}

	void LateUpdate()
	{
		Quaternion lookRot = Quaternion.LookRotation((target.position - transform.position).normalized, Vector3.up);
		
		float tAngle = target.localRotation.eulerAngles.y;
		Quaternion targetRot = Quaternion.Euler(new Vector3(0, 0, -tAngle + offsetAngle));

		transform.rotation = lookRot;
		transform.localRotation = targetRot;
	}
}
