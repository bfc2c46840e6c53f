/*
 * Each time the career page becomes active, it shows the selected track through a CareerButton. It
 * lists up to three ghost times, shows the currency from the special reward chests, and marks
 * reward items completed by stars plus crowns. It may also open the garage tutorial. Everything
 * reads CareerMenuController.careerTrack, so that field must be set before the page opens. The
 * race button passes that track to GameManager.GrandPrix inside a scene transition.
 */
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;
using TMPro;
using UnityEngine;

public class CareerPageMenuController: BaseMenuController {
	private bool init;

	public CareerButton careerButton;

	public List<TextMeshProUGUI> ghostTimes = new List<TextMeshProUGUI> ();
	public List<TextMeshProUGUI> rewardTexts = new List<TextMeshProUGUI> ();
	public List<CareerRewardItem> rewardItems = new List<CareerRewardItem> ();

	private void OnEnable () {
		// When no track is selected, the cup's first track is written back into the static field,
		// so ParseGhostData and UpdateRewards, which read it, work on that same track.
		if (CareerMenuController.careerTrack != null) {
			careerButton.SetInfo (CareerMenuController.careerTrack);
		}
		else {
			//ugly fallback in case of reloading
			CareerMenuController.careerTrack = LevelManager.Instance.careerCup.tracks [0];
			careerButton.SetInfo (CareerMenuController.careerTrack);
			Debug.LogError ("career track null, fallback to first level");
		}

		ParseGhostData ();

		UpdateRewards ();

		bool skipTutorial = PlayerPrefs.GetInt ("skip_tutorial", 0) > 0;
        if (!skipTutorial) {
			int upgradeCount = CarManager.Instance.GetTotalUpgradeCount (CarManager.Instance.GetSelectedCar ().prefabName);
            // The garage tutorial is offered only when all of these hold: the selected car is the
            // starting car, it has no upgrades, the cloud key TUTORIAL_CONFIRM is still 0, and
            // track 0 already has at least one star.
            if (CarManager.Instance.GetSelectedCar ().prefabName == CarManager.startingCar && upgradeCount == 0 && CloudPlayerPrefs.Instance.GetInt ("TUTORIAL_CONFIRM", 0) ==  0 && CareerMenuController.GetTrackStars (0) > 0) {
                MenuTutorialController.Instance.ShowTutorial ("TUTORIAL_GARAGE", 0.35f);
            }
        }
	}

	public void ParseGhostData () {
		var ghosts = CareerMenuController.careerTrack.crownGhosts;

		// All three labels get the missing text first, so any slot beyond the number of parsed
		// ghosts keeps it. This assumes ghostTimes holds at least three labels.
		for (int i = 0; i < 3; i++) {
			ghostTimes [i].text = "<color=red>ghost missing</color>";
		}
		//write them out from slowest to fastest
		var allgho = new List<Highscore> ();
		for (int i = 0; i < ghosts.Count; i++) {

			allgho.Add (GhostViewer.GetGhostFromText (ghosts [i]));
		}
		// The comparer returns 1 when a is faster, so larger times come first: times 50, 42, 47
		// sort to 50, 47, 42.
		allgho.Sort (new FuncComparer<Highscore> (((a, b) => {
			if (a.time < b.time) return 1;
			if (a.time > b.time) return -1;
			return 0;
		}))); 
		// Only the first three entries after sorting are written, so with five ghosts the two
		// fastest are not shown.
		for (int i = 0; i < Mathf.Min (allgho.Count, 3); i++) {
			ghostTimes [i].text = Utils.HumanTime (allgho [i].time, true);
		}
	}

	public void UpdateRewards () {
		var rewards = CloudPlayerPrefs.SharedInstance.GetStringList ("careerSpecialChests");
		for (int i = 0; i < rewardTexts.Count; i++) {
			var json = SimpleJson.SimpleJson.DeserializeObject<JsonObject> (rewards[i]);
			// Coins and diamonds are added into one figure, so 100 coins and 5 diamonds show as
			// "105".
			int currency = json.GetInt ("coins", 0) + json.GetInt ("diamonds", 0);
			rewardTexts [i].text = "" + currency;
		}

		var starCount = CareerMenuController.GetTrackStars (CareerMenuController.careerTrack.GetTrackID ());
		var crownCount = CareerMenuController.GetTrackCrowns (CareerMenuController.careerTrack.GetTrackID ());
		// Stars and crowns form one score. Reward item i counts as completed when the score
		// exceeds i, so a score of 2 completes items 0 and 1.
		int score = starCount + crownCount;
		for (int i = 0; i < rewardItems.Count; i++) {

			rewardItems [i].SetCompleted (score > i);
		}
	}

	public void OnRaceButton () {
		// GrandPrix runs inside the transition callback, while the current menu is closed straight
		// away with an empty callback.
		SceneTransitionController.Instance.SceneTransitionIn (() => {
			GameManager.GrandPrix (CareerMenuController.careerTrack);
		});
		MenuStateController.Instance.CloseCurrent (() => { });
	}

	public void OnGarageButton () {
		MenuStateController.Instance.OpenMenu (MenuState.GARAGE);

	}
}
