/*
 * Runs the time-trial menu. Its buttons open the garage, track select and leaderboards, and back
 * returns to the single-player menu. Start animates the menu out, then transitions scenes into
 * GameManager.TimeTrial. FakeTimeTrial runs the same transition into GameManager.FakeTimeTrial,
 * without the exit animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class TimeTrialMenuController : BaseMenuController
{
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
		AnimateOut(delegate
		{
			LoadRace();
		});
	}

	public void OnLeaderboardButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.LEADERBOARDS);
	}

	public void LoadRace()
	{
		SceneTransitionController.Instance.SceneTransitionIn(() => {GameManager.TimeTrial();});
	}

	public void FakeTimeTrial()
	{
		SceneTransitionController.Instance.SceneTransitionIn(() => {GameManager.FakeTimeTrial();});
	}

	public void Update()
	{
		base.Update();
	}
}
