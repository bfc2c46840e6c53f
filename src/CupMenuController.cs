/*
 * Lists the tracks of the selected cup as CupLevelItem entries and shows the cup's title,
 * description and completed count. Track completion is stored per track in CloudPlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;

public class CupMenuController : BaseMenuController 
{
	public TMPro.TextMeshProUGUI titleText;
	public TMPro.TextMeshProUGUI contentText;
	public TMPro.TextMeshProUGUI completionText;
    public List<CupDef> cups = new List<CupDef>();

	public static int SelectedCup = 0;

	public GameObject levelItemPrefab;
	public Transform levelItemRoot;

	List<CupLevelItem> levelItems = new List<CupLevelItem>();

	public void OnGarageButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
	}

	void OnEnable() {
		// Keeps the shared index inside the list in case the cup list changed since it was set.
		SelectedCup = Mathf.Clamp(SelectedCup, 0, cups.Count - 1);

		CreateLevelItems();
	}

	/// <summary>
	/// Destroys the items from the previous enable so they are not duplicated.
	/// </summary>
	void CreateLevelItems() {
		foreach(var i in levelItems) {
			Destroy(i.gameObject);
		}
		levelItems.Clear ();
		// Locked levels are calculated form how many completed levels if player
		// Only play one track then only first track is openned
		var cup = cups[SelectedCup];
		// The first track is always open. Each later track opens only if every earlier one is
		// completed. For example, with A done and B not, A and B are open and C is locked.
		var unlocked = true;
		for(int i = 0; i < cup.tracks.Count; i++) {
			var track = cup.tracks[i];
			var go = Instantiate(levelItemPrefab, levelItemRoot);
			var item = go.GetComponent<CupLevelItem> ();
			item.SetLevel(track, !unlocked);
            item.GetComponent<UnityEngine.UI.Button>().interactable = unlocked;

			if(unlocked) {
				unlocked = IsTrackCompleted (track);
			}

			levelItems.Add (item);
		}

		titleText.text = cup.cupName;
		contentText.text = cup.description;
		completionText.text = GetCompletedTracks(SelectedCup) + "/" + cups[SelectedCup].tracks.Count;
	}

	public static bool IsTrackCompleted(TrackDef track) {
		// The key uses the asset's name, not its trackName. A value above zero means completed.
		return CloudPlayerPrefs.Instance.GetInt ("cupTrack" + track.name, 0) > 0;
	}

	public static void CompleteTrack(TrackDef track) {
		CloudPlayerPrefs.Instance.SetInt ("cupTrack" + track.name, 1);
	}

	public int GetCompletedTracks(int cup) {
		int count = 0;

		foreach(var track in cups[cup].tracks) {
			if (IsTrackCompleted (track)) {
				count++;
			}
		}

		return count;
	}

	public bool IsCupCompleted(int cup) {
		
		foreach(var track in cups[cup].tracks) {
			if (!IsTrackCompleted (track)) {
				return false;
			}
		}

		return true;
	}
}
