/*
 * Moves the camera on an ellipse around its starting position while it keeps facing target. Timer
 * advances 0.5 radians per second, and the offset is 0.75 wide and 0.6 tall, from radius 1.5 times
 * 0.5 and 0.4.
 */
using UnityEngine;

public class MenuCameraController : MonoBehaviour
{
	public Transform target;
	private float timer;
	private Vector3 origin = Vector3.zero;
	private float radius = 1.5f;

	private void Awake()
	{
		origin = transform.position;
		// target must be assigned before Awake, since it is read here.
		transform.rotation = Quaternion.LookRotation(target.position - transform.position);
		transform.position = origin + new Vector3(Mathf.Cos(timer) * radius * 0.5f, (Mathf.Sin(timer) * radius) * 0.4f, 0f);
	}

	// Update is called once per frame
	void Update()
	{
		transform.rotation = Quaternion.LookRotation(target.position - transform.position);
		timer += Time.deltaTime * 0.5f;
		transform.position = origin + new Vector3(Mathf.Cos(timer) * radius*0.5f, (Mathf.Sin(timer) * radius) *0.4f, 0f);	
	}
}
