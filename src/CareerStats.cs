/*
 * Each time the panel is enabled, it fills its labels from the linked CareerMenuController:
 * collected over total stars, collected over total crowns, and an optional combined progress
 * percentage.
 */
using UnityEngine;
using TMPro;
using I2.Loc;

public class CareerStats : MonoBehaviour {

	public CareerMenuController careerMenu;
	public TextMeshProUGUI text;
	public TextMeshProUGUI crownText;
	public TextMeshProUGUI progressText;

	// Use this for initialization
	void OnEnable () {
		var stars = careerMenu.GetCollectedStars ();
		var maxStars = careerMenu.GetTotalStars ();

		var crowns = careerMenu.GetCollectedCrowns ();
		var maxCrowns = careerMenu.GetTotalCrowns ();

		text.text = "<color=yellow>" + stars + "</color><size=24>/" + maxStars + "</size>";
		crownText.text = "<color=yellow>" + crowns + "</color><size=24>/" + maxCrowns + "</size>";
		if (progressText != null) {

			// Stars and crowns count equally. For example, 30 stars plus 6 crowns out of 60 plus
			// 20 gives 36/80 = 0.45, and the int cast truncates this to 45%.
			float progress = ((stars + crowns) / ( float ) (maxStars + maxCrowns));
			progressText.text = ScriptLocalization.Get ("CAREER_PROGRESS") + ": " + (int) (progress * 100) + "%";
		}
	}

	// Update is called once per frame
	void Update () {

	}
}
