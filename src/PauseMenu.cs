/*
 * Runs the pause overlay by turning its own GameObject on and off, and passes its buttons on as
 * static events such as OnRestart and OnExit. Show and Hide raise their events only when
 * visibility actually changes. Each Awake overwrites Instance.
 */
using UnityEngine;
using I2.Loc;
using System;

public class PauseMenu : MonoBehaviour {

	public static PauseMenu Instance;

	//Events
	public static event Action OnExit;
	public static event Action OnHide;
	public static event Action OnRestart;
	public static event Action OnOptions;
	public static event Action OnShow;

	void Awake()
	{
		Instance = this;
	}
	
	//Events
	public void Hide()
	{
		if (gameObject.activeInHierarchy)
		{
			gameObject.SetActive(false);

			if (OnHide != null)
			{
				OnHide.Invoke();
			}	
		}
	}
	public void Show()
	{
		if (!gameObject.activeInHierarchy)
		{
			gameObject.SetActive(true);

			if (OnShow != null)
			{
				OnShow.Invoke();
			}
		}
	}
	public void Restart()
	{
		if (OnRestart != null)
		{
			OnRestart.Invoke();
		}
	}
	public void Options()
	{
		if (OnOptions != null)
		{
			OnOptions.Invoke();
		}
	}

	public void Exit()
	{
		if (OnExit != null)
		{
			OnExit.Invoke();
		}
	}

	/// <summary>
	/// Static, so callers can check it even when no menu exists.
	/// </summary>
	public static bool IsOpen()
	{
		return Instance != null && Instance.gameObject.activeInHierarchy;
	}
}
