/*
 * Moves content vertically by speed units per second. The default of -10 moves it downward.
 */
using UnityEngine;

public class ScrollTest : MonoBehaviour
{
	public Transform content;
	public float speed = -10;

	private void Start()
	{
	}

	private void Update()
	{
		content.localPosition += new Vector3(0, speed * Time.deltaTime, 0);
	}
}
