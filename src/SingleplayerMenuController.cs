/*
 * Runs the single-player hub. Its buttons open the time trial, single race and career menus, and
 * back goes to the main menu. LoadRace shows the loading object and starts a single race directly,
 * without a scene transition.
 */
using UnityEngine;

public class SingleplayerMenuController : BaseMenuController 
{
	public GameObject loading;
	private int botCount = 0;

	public override void OnBackButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
	}

	public void OnTimeTrialButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.TIME_TRIAL);
	}

	public void OnSingleRaceButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.SINGLE_RACE);
	}

	public void OnCareerButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.CAREER);
	}

	public void LoadRace()
	{
		loading.SetActive(true);
		GameManager.SingleRace();
	}
}
