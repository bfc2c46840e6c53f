/*
 * Animates the trophy change each time the view is enabled. It shows the league for the previous
 * rank and the next league, and sets the progress bar to the previous rank's place between them.
 * After a 1 s delay, an ActionHandler chain rolls the trophy count, the change counter, the
 * percentage and the bar toward the current rank over 1 s with sine-out easing, then hides the
 * change label.
 */
using VallaNex;
using UnityEngine;
using UnityEngine.UI;

public class LeagueProgressController : MonoBehaviour {
	public Image currentLeagueBG;
	public Image currentLeagueIcon;
	public Image currentLeagueCompletedGFX;
	public Image currentLeagueCompletedIcon;
	public TMPro.TextMeshProUGUI currentLeagueTrophies;

	public Image nextLeagueBG;
	public Image nextLeagueIcon;
	public TMPro.TextMeshProUGUI nextLeagueTrophies;

	public Image progressBar;
	public TMPro.TextMeshProUGUI leaguePercentage;

	public TMPro.TextMeshProUGUI currentTrophies;
	public TMPro.TextMeshProUGUI trophyChange;

	/// <summary>
	/// Same difference as the rankChange animated in OnEnable.
	/// </summary>
	public static int DeltaRank {
		get {
			var oldRank = LeagueManager.Instance.GetPreviousRank();
			var currentRank = LeagueManager.Instance.GetCurrentRank();
			return currentRank - oldRank;
		}
	}

	private ActionHandler actionHandler;

	private void OnEnable() {
		actionHandler = GetComponent<ActionHandler>();

		trophyChange.gameObject.SetActive(true);

		var rankBefore = LeagueManager.Instance.GetPreviousRank();
		var rankAfter = LeagueManager.Instance.GetCurrentRank();

		var rankChange = rankAfter - rankBefore;

		var currentLeague = LeagueManager.Instance.GetLeague(rankBefore);
		currentLeagueBG.sprite = currentLeague.leagueGFX;
		currentLeagueIcon.sprite = currentLeague.leagueIcon;
		currentLeagueTrophies.text = currentLeague.requiredTrophies.ToString();

		currentLeagueCompletedGFX.sprite = currentLeague.leagueGFX;
		currentLeagueCompletedIcon.sprite = currentLeague.leagueIcon;

		// Clamped so that the top league's "next" league is itself.
		var nextLeagueMax = Mathf.Clamp(LeagueManager.Instance.GetLeagueID(rankBefore) + 1, 0 ,LeagueManager.Instance.leagues.Count - 1);
		var nextLeague = LeagueManager.Instance.leagues[nextLeagueMax];
		nextLeagueBG.sprite = nextLeague.leagueGFX;
		nextLeagueIcon.sprite = nextLeague.leagueIcon;
		nextLeagueTrophies.text = nextLeague.requiredTrophies.ToString();

		var fillRange = nextLeague.requiredTrophies - currentLeague.requiredTrophies;
		// Equal requirements, as with the top league, would divide by zero. With 1, the clamp
		// turns progress into 0 or 1.
		if(fillRange <= 0) fillRange = 1;

		// Example: current league 1000, next 1500, 1200 before and 1300 after gives 0.4 to 0.6.
		var progressStart = Mathf.Clamp01((rankBefore - currentLeague.requiredTrophies)/(float)fillRange);
		var progressEnd = Mathf.Clamp01((rankAfter - currentLeague.requiredTrophies)/(float)fillRange);

		leaguePercentage.text = (int)(progressStart * 100) + "%";

		var rt = progressBar.GetComponent<RectTransform>();
		var size = progressBar.transform.parent.GetComponent<RectTransform>().rect.size;
		// Bar width is that fraction of the parent's width.
		rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x * progressStart);

		var prefix = "+";
		trophyChange.color = Color.green;
		// A zero change shows as a green +0.
		if (rankChange < 0) {
			prefix = "-";
			trophyChange.color = Color.red;
		}

		trophyChange.text = prefix + Mathf.Abs(rankChange);
		currentTrophies.text =  "" + rankBefore;

		actionHandler.
			Delay(1f).
			RollNumber(0, 1000, (time) => {
				// The roll runs from 0 to 1000, so t goes from 0 to 1. At t = 0.5 with a change of
				// 100 from 1200, the count shows 1250 and the label shows +50.
				float t = time / 1000f;
				currentTrophies.text = "" + ((int)((rankBefore + (int)(rankChange * t)) ));
				trophyChange.text = prefix + (int)((1f - t) * Mathf.Abs(rankChange));

				leaguePercentage.text = (int)(((progressStart + ((progressEnd - progressStart) * t))) * 100) + "%";

				float progc = Mathf.Clamp01(progressStart + ((progressEnd - progressStart) * t));
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x * progc);

			}, 1f, Easing.EasingType.SINE_OUT).
			Disable(this.trophyChange.gameObject);

	}

	// Use this for initialization
	void Start () {

	}

	// Update is called once per frame
	void Update () {

	}
}
