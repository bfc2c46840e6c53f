/*
 * Builds the list of unlocks for a league. UpdateLeague gathers cars whose unlockLeague matches
 * the league's id, and level ids stored for that league that were not stored for any earlier one.
 * It then clears contentRoot and adds one WhatsNewItem per car, followed by one per level, each
 * with localized text and an icon.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WhatsNewController : MonoBehaviour
{
	public Transform contentRoot;
	public GameObject trackItem, carItem;
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{

	}

	public void UpdateLeague(LeagueDef league)
	{
		int idWithLeague = LeagueManager.Instance.GetIDWithLeague(league);
		// Earlier leagues are 0 through id-1, clamped to the league list. For id 0, maxIdx is 0,
		// so the previous set is the current list itself and no track counts as new.
		int maxIdx = Mathf.Clamp(idWithLeague - 1, 0, LeagueManager.Instance.leagues.Count-1);
		List<StoredCar> cars = CarManager.Instance.Cars;
		List<StoredCar> newCars = new List<StoredCar>();
		for (int i = 0; i < cars.Count; i++)
		{
			if (cars[i].unlockLeague == idWithLeague)
			{
				newCars.Add(cars[i]);
			}
		}
		// The dictionaries act as sets of plain strings, so duplicate level ids appear once.
		Dictionary<string, string> prevLevels = new Dictionary<string, string>();
		Dictionary<string, string> currentLevels = new Dictionary<string, string>();
		for (int i = 0; i <= maxIdx; i++)
		{
			List<ObscuredString> prevLevel = CloudPlayerPrefs.SharedInstance.GetStringList("leagueLevels" + i);
			for (int j = 0; j < prevLevel.Count; j++)
			{
				prevLevels[prevLevel[j].ToString()] = prevLevel[j].ToString();
			}
		}
		List<ObscuredString> current = CloudPlayerPrefs.SharedInstance.GetStringList("leagueLevels" + idWithLeague);
		for (int j = 0; j < current.Count; j++)
		{
			currentLevels[current[j].ToString()] = current[j].ToString();
		}
		List<string> newLevels = new List<string>();
		foreach (KeyValuePair<string, string> item in currentLevels)
		{
			// Only ids present in the current league and absent from all earlier ones are shown.
			if (!prevLevels.ContainsKey(item.Key))
			{
				newLevels.Add(item.Value);
			}
		}
		Debug.Log("league info: " + league.leagueName);
		Debug.Log("new cars: " + newCars.Count);
		Debug.Log("new tracks: " + newLevels.Count);
		Clear();
		for (int i = 0; i < newCars.Count; i++)
		{
			GameObject itemObject = Object.Instantiate(carItem);
			itemObject.transform.SetParent(contentRoot, false);
			string itemText = I2.Loc.ScriptLocalization.Get("NEW_CAR") + ": \n" + I2.Loc.ScriptLocalization.Get(newCars[i].carDisplayName);
			itemObject.GetComponent<WhatsNewItem>().Set(itemText, newCars[i].icon);
		}
		for (int i = 0; i < newLevels.Count; i++)
		{
			GameObject itemObject = Object.Instantiate(trackItem);
			itemObject.transform.SetParent(contentRoot, false);
			var level = LevelManager.Instance.GetLevel(newLevels[i]);
			string itemText = I2.Loc.ScriptLocalization.Get("NEW_TRACK") + ": \n" + I2.Loc.ScriptLocalization.Get(level.levelID);
			itemObject.GetComponent<WhatsNewItem>().Set(itemText, level.Sprite);
		}
	}

	void Clear()
	{
		// Children are collected first so destroying them does not disturb the loop over
		// contentRoot.
		List<GameObject> toDelete = new List<GameObject>();
		for (int i = 0; i < contentRoot.childCount; i++)
		{
			toDelete.Add(contentRoot.GetChild(i).gameObject);
		}
		for (int i = 0; i < toDelete.Count; i++)
		{
			Destroy(toDelete[i]);
		}
	}
}
