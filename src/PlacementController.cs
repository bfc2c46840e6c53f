/*
 * Animates a trophy display and picks which trophy is visible. Each frame the trophy root sways on
 * three phase-shifted sine curves, and the background spins at 40 degrees per second around Z.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class PlacementController : MonoBehaviour
{
	public List<Transform> trophies = new List<Transform>();
	public TextMeshProUGUI placement;

	public Transform trophyBG;
	public Transform trophyRoot;
	public Transform timeTrialTrophy;

	private Vector3 rotate = new Vector3(0, 0, 40);

	private void Start()
	{
	}

	private void Update()
	{
		Vector3 rotation = new Vector3(
          Mathf.Sin(Time.time + .3f) * 3,
          Mathf.Sin(Time.time) * 35,
          Mathf.Sin(Time.time + .6f) * 2);

		trophyRoot.localRotation = Quaternion.Euler(rotation);
		trophyBG.Rotate(rotate * Time.deltaTime);
	}

	public void ShowTrophy(int placement)
	{
		//hide all the trophies
		for (int i = 0; i < trophies.Count; ++i)
		{
			trophies[i].gameObject.SetActive(false);
		}
		// Every trophy is hidden first, so exactly one is active afterwards.
		timeTrialTrophy.gameObject.SetActive(false);
		if (GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL)
		{
			timeTrialTrophy.gameObject.SetActive(true);
		}
		else
		{
			// Placement is 1-based and clamped; with three trophies, placement 1 shows index 0 and
			// placement 7 shows index 2.
			int index = Mathf.Clamp(placement - 1, 0, trophies.Count - 1);
			trophies[index].gameObject.SetActive(true);
		}
	}
}
