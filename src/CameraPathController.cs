using System;
using UnityEngine;

/// <summary>
/// Track intro: flies the race camera along a spline, then hands it back to CameraController
/// (RaceIntro enables it on OnIntroComplete).
/// </summary>
public class CameraPathController : MonoBehaviour
{
	public static event Action OnIntroComplete;

	public Spline path;
	public float duration = 5f;

	private float time;
	private bool complete;

	void Start()
	{
		CameraController.Instance.enabled = false;
	}

	void Update()
	{
		if (complete) return;

		time += Time.deltaTime;
		Spline.SplinePosition point = path.GetPoint(time / duration);
		Transform cam = CameraController.Instance.transform;
		cam.position = point.pos;
		cam.rotation = Quaternion.LookRotation(point.dir);

		if (time >= duration)
		{
			complete = true;
			if (OnIntroComplete != null)
			{
				OnIntroComplete();
			}
		}
	}
}
