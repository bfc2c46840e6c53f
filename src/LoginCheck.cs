/*
 * Polls backend account state every frame and shows at most one popup at a time, gated by the
 * static active flag. Conditions are checked in priority order: outdated version, account in use,
 * a one-time prompt to choose among accounts, then failed login. The flag is cleared by popup
 * callbacks or by any scene change, so a condition that is still true shows its popup again after
 * a scene loads.
 */
using UnityEngine;
using I2.Loc;

public class LoginCheck : MonoBehaviour 
{
	public static bool active = false;
	public static string GetMarketURL()
	{
		string url = string.Empty;
		url = "market://details?id=" + Application.bundleIdentifier;
		return url;
	}

	void Awake()
	{
		UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
	}

	void OnDestroy()
	{
		UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
	}

	void Update()
	{
		if (active)
			return;

		if (Backend.IsOldVersion)
		{
			ShowMessage(ScriptLocalization.Get("NEW_VERSION_AVAILABLE"), ScriptLocalization.Get("PLEASE_UPDATE"), GetMarketURL());
		}
		else if (Backend.AccountInUse)
		{
			// Only show dialog in main menu or game scene (in case tutorial is done)
			bool show = false;
			// In other scenes show stays false and active is not set, so the check repeats next
			// frame.
			if (Utils.IsMainMenu())
			{
				show = MenuStateController.Instance.CanOpen(MenuState.ACCOUNT_SELECT);
			}
			else if (Utils.IsGameScene())
			{
				show = true;
			}

			if (show)
			{
				active = true;
				PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ACCOUNT_IN_USE"), ScriptLocalization.Get("ACCOUNT_LOCKED"), (bool ok) =>
				{
					// After the popup is acknowledged, the player is sent to account selection, or
					// back to the main menu scene from a game scene.
					active = false;

					if (Utils.IsMainMenu())
					{
						MenuStateController.Instance.OpenMenu(MenuState.ACCOUNT_SELECT);
					}
					else if (Utils.IsGameScene())
					{
						UnityEngine.SceneManagement.SceneManager.LoadScene(Singleton.mainmenuScene);
					}
				}, true);
			}
		}
        else if(Utils.IsMainMenu() && MenuStateController.Instance.CanOpen(MenuState.ACCOUNT_SELECT) && StartupHelper.ShowAccountMenu && !AccountSelectMenu.MenuVisited)
		{
			// Clearing the flag makes this prompt appear only once; the menu opens only if the
			// player confirms.
			StartupHelper.ShowAccountMenu = false;
			active = true;
			PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ACCOUNT_MULTIPLE"), ScriptLocalization.Get("ACCOUNT_QUESTION"), (bool ok) =>
			{
				active = false;

				if (ok)
				{
					MenuStateController.Instance.OpenMenu(MenuState.ACCOUNT_SELECT);
				}
			}, true);
            // This is applied after the popup is shown, giving it a cancel option.
            PopupController.Instance.SetCancelButton("Cancel");
		}
		else if (Backend.LoginFailed)
		{
			ShowMessage(ScriptLocalization.Get("LOGIN_FAILED"), Backend.Message);
		}
	}

	/// <summary>
	/// These callbacks never reset active, so the message blocks further checks until the scene
	/// changes.
	/// </summary>
	void ShowMessage(string header, string msg, string url)
	{
		active = true;
		PopupController.ForceKeepOpen = true;
		PopupController.Instance.ShowPlainText(header, msg, (bool ok) =>
		{
		}, true);
	}

    void ShowMessage(string header, string msg, System.Action<bool> callback = null)
    {
        active = true;
        PopupController.ForceKeepOpen = true;
        PopupController.Instance.ShowPlainText(header, msg, callback, true);
    }

	public void OnInjection()
	{
		ShowMessage("Cheating detected!", "Stop or you're banned!");
	}

	/// <summary>
	/// Resetting active lets Update re-evaluate all conditions in the new scene.
	/// </summary>
	void OnSceneChanged(UnityEngine.SceneManagement.Scene arg0, UnityEngine.SceneManagement.Scene arg1)
	{
		active = false;
	}
}
