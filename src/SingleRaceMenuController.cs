/*
 * Runs the single-race menu. Its buttons open the garage, track select and options menus, and back
 * returns to the single-player menu. Start plays the menu's exit animation, then runs a scene
 * transition whose callback starts GameManager.SingleRace.
 */
using UnityEngine;
using UnityEngine.UI;

public class SingleRaceMenuController : BaseMenuController
{
	void Start()
	{
	}

	public void OnEnable()
	{
	}

	public override void OnBackButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.SINGLE);
	}

	public void OnGarageButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
	}

	public void OnTrackButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.TRACK_SELECT);
	}

	public void OnStartRaceButton()
	{
		// The race loads only after the exit animation completes.
		AnimateOut(delegate
		{
			LoadRace();
		});
	}

	public void OnSettingsButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.SINGLE_RACE_OPTIONS);
	}

	public void LoadRace()
	{
		SceneTransitionController.Instance.SceneTransitionIn(() => {GameManager.SingleRace();});
	}
}
