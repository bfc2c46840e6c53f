/*
 * Main menu screen. Each button opens its menu state through MenuStateController, and the back
 * button asks for confirmation before quitting.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using I2.Loc;
using GooglePlayGames;

public class MainMenuController : BaseMenuController {

    public override void OnBackButton() {
        PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("EXIT_SKIDSTORM"), ScriptLocalization.Get("CONFIRM_EXIT"), (ok) => {
            // On confirm, an exit marker is added to the crash report data and cloud prefs are
            // saved before the application is killed.
            if (ok) {
                Crasheye.AddExtraData("exit", "ok");
                CloudPlayerPrefs.Instance.Save();
                ApplicationUtils.KillApplication();
            }
        });
    }

    public override void Update() {
        base.Update();
    }

    public void OnEnable() {

    }

    public void OnMultiplayerButton() {
        MenuStateController.Instance.OpenMenu(MenuState.MULTI);
    }

    public void OnCareerButton() {
        MenuStateController.Instance.OpenMenu(MenuState.CAREER);
    }

    public void OnDailyChallengeButton() {
        MenuStateController.Instance.OpenMenu(MenuState.DAILY_CHALLENGE);
    }

    public void OnOptionsButton() {
        MenuStateController.Instance.OpenMenu(MenuState.OPTIONS);
    }

    public void OnGarageButton() {
        MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
    }
}
