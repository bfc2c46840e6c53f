/*
 * The garage menu. On opening, it may start the upgrade tutorial. It switches between the normal
 * view with car stats and the locked-car view with its level check. On closing, it saves cloud
 * prefs unless it is moving to the paint or upgrade submenu, then raises OnGarageClosed.
 */
using UnityEngine;
using I2.Loc;

public class GarageController : BaseMenuController 
{
	public CarSelectorSwap carSelector;
	public GameObject normalRoot;
	public GameObject unlockRoot;
	public GameObject lockIcon;
	
	public TMPro.TextMeshProUGUI statsText;

	public GameObject garageRender;

	public static event System.Action OnGarageClosed;

	public override void Update () {
		base.Update();
	}

	void OnEnable() {
		var upgradeCount = CarManager.Instance.GetTotalUpgradeCount (CarManager.Instance.GetSelectedCar ().prefabName);

		var skipTutorial = PlayerPrefs.GetInt ("skip_tutorial", 0) > 0;

		// The tutorial shows only if all of these hold: it is not skipped locally, the starting
		// car is selected with no upgrades, the tutorial is not yet confirmed, and track 0 has at
		// least one star.
		if(!skipTutorial && CarManager.Instance.GetSelectedCar().prefabName == CarManager.startingCar && upgradeCount == 0 && CloudPlayerPrefs.Instance.GetInt ("TUTORIAL_CONFIRM", 0) == 0 && CareerMenuController.GetTrackStars (0) > 0) {
			MenuTutorialController.Instance.ShowTutorial ("TUTORIAL_UPGRADE", 0.35f);
		}
	}

	void UpdateStats() 
	{
		var car = carSelector.GetSelectedCar();

		if (car != null) {
			statsText.text = GetStats(car.prefabName);
		}
	}

	/// <summary>
	/// Builds two localized lines: play time formatted by Utils.HumanTime and the win count for the
	/// given car.
	/// </summary>
	string GetStats(string car) {
		string finalString = string.Empty;
		finalString += ScriptLocalization.Get("TIME_PLAYED") + ": " + Utils.HumanTime(StatsHelper.GetCarTime (car)) + "\n";
		finalString += ScriptLocalization.Get("WINS") + ": " + StatsHelper.GetCarWins (car) + "\n";
		return finalString;
	}

	void OnDisable() {
		// Paint and upgrade open from within the garage, so the save waits until the player really
		// leaves the garage flow.
		if (MenuStateController.Instance.GetMenuState () != MenuState.PAINT && MenuStateController.Instance.GetMenuState () != MenuState.UPGRADE) {
			CloudPlayerPrefs.Instance.Save ();
		}

		if (OnGarageClosed != null) {
			OnGarageClosed ();
		}
	}

	/// <summary>
	/// Tries to select the car shown, then switches to the normal view and refreshes the stats for
	/// it.
	/// </summary>
	public void SetNormalMenu() 
	{
		carSelector.TrySelectCar();
		normalRoot.SetActive(true);
		unlockRoot.SetActive(false);
		lockIcon.SetActive(false);
		UpdateStats ();
	}

	public void SetLockMenu() 
	{
		normalRoot.SetActive(false);
		unlockRoot.SetActive(true);
		lockIcon.SetActive(true);

		var carLevel = carSelector.GetSelectedCar ().requiredLevel;
		var currentLevel = ExperienceManager.Instance.GetExperienceLevel ().currentLevel;


		// The unlock panel is marked available once the player's level is at least the car's
		// required level. For example, level 5 against a requirement of 5 counts as available.
		unlockRoot.GetComponent<CarUnlockMenuController> ().SetAvailable (currentLevel >= carLevel, carLevel);
	}
	
	public void OpenUpgrade() {
		MenuStateController.Instance.OpenMenu(MenuState.UPGRADE);
	}

	public void OpenPaint() {
		MenuStateController.Instance.OpenMenu(MenuState.PAINT);
	}
}
