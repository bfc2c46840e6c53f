/*
 * Daily challenge menu showing the target time, level, car and reward state from
 * DailyChallengeHelper. It refreshes when enabled and whenever a fetch completes while enabled,
 * and runs a countdown to the next challenge each frame. Starting a race fades the menu out, then
 * opens the game only if a server status check succeeds.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class DailyChallengeMenuController : BaseMenuController {
    public TextMeshProUGUI targetTime;
    public CarPreviewController carPreview;
    public LevelButton levelButton;
    public TextMeshProUGUI nextChallengeTimer;

    public GameObject rewardClaimed;
    public Image rewardImage;


    private void OnEnable() {
        UpdateMenu();
        DailyChallengeHelper.OnFetchCompleted += OnChallengeUpdated;
    }

    void OnDisable() {
        DailyChallengeHelper.OnFetchCompleted -= OnChallengeUpdated;
    }

    private void OnChallengeUpdated() {
        UpdateMenu();
    }

    private void UpdateMenu() {
        System.TimeSpan t = System.TimeSpan.FromSeconds(DailyChallengeHelper.Instance.TargetTime);
        // Formats minutes, seconds and milliseconds; for example 83.456 seconds gives 1:23.456.
        string targetTimeString = string.Format("{0:0}:{1:00}.{2:00}", t.Minutes, t.Seconds, t.Milliseconds);
        targetTime.text = targetTimeString;
        levelButton.SetContent(LevelManager.Instance.GetLevel(DailyChallengeHelper.Instance.LevelName));
        carPreview.InstantiateCar(DailyChallengeHelper.Instance.CarName, 0);
        UpdateReward();
    }

    private void UpdateReward() {
        // A completed challenge greys the reward image and shows the claimed mark.
        if(!DailyChallengeHelper.Instance.HasCompleted) {
            rewardClaimed.SetActive(false);
            rewardImage.color = Color.white;
        } else {
            rewardClaimed.SetActive(true);
            rewardImage.color = Color.grey;
        }
    }

    public override void Update() {
        base.Update();
        int secondsLeft = DailyChallengeHelper.Instance.SecondsLeft;
        nextChallengeTimer.text = ScriptLocalization.Get("NEXT_CHALLENGE_IN") + ": " + Utils.HumanTime(secondsLeft, false, true);
    }

    public override void OnBackButton() {
        MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
    }

    public void StartRaceButton() {
        AnimateOut(() => {
            MenuStateController.Instance.ShowLoading();
        });
        // The transition starts together with the menu fade-out, before the status check result is
        // known.
        SceneTransitionController.Instance.SceneTransitionIn(null);

        Backend.Instance.StatusCheck((ok) => {
            if (ok) {
                DailyChallengeHelper.Instance.OpenGame();
            } else {
                // On failure the transition is reversed and a popup says a connection is needed.
                SceneTransitionController.Instance.SceneTransitionOut(null);
                PopupController.Instance.ShowPlainText("Server connection failed",
                    "Internet connection is required for Daily Challenge", null, true);
            }
        });
    }
}
