/*
 * Main-menu button for the daily challenge: it is clickable only once the challenge fetch has
 * completed, shows either the normal or the completed view, and writes a localized countdown each
 * frame that reads zero until the fetch finishes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class DailyChallengeButton : MonoBehaviour {
    public TextMeshProUGUI NextChallengeText;

    public GameObject normalRoot;
    public GameObject completeRoot;


    void Awake() {
        // Subscribed for the whole lifetime, so the button updates even while inactive.
        DailyChallengeHelper.OnFetchCompleted += DailyChallengeFetchCompleted;
    }
    void OnDestroy() {
        DailyChallengeHelper.OnFetchCompleted -= DailyChallengeFetchCompleted;
    }

    void Start() {
       
    }

    private void DailyChallengeFetchCompleted() {
        UpdateDailyChallenge();
    }

    void OnEnable() {
        UpdateDailyChallenge();
    }

    // Update is called once per frame
    void Update() {
        if (DailyChallengeHelper.Instance.FetchCompleted) {
            int secondsLeft = DailyChallengeHelper.Instance.SecondsLeft;
            // After completion the countdown is labelled as time to the next challenge, otherwise
            // as time left in the current one.
            string timeLeft = DailyChallengeHelper.Instance.HasCompleted ? "NEXT_CHALLENGE_IN" : "TIME_LEFT";
            NextChallengeText.text = ScriptLocalization.Get(timeLeft) + ":\n" + Utils.HumanTime(secondsLeft, false, true);
        } else {
            // Until the fetch completes, zero seconds are shown.
            int secondsLeft = 0;
            string timeLeft = DailyChallengeHelper.Instance.HasCompleted ? "NEXT_CHALLENGE_IN" : "TIME_LEFT";
            NextChallengeText.text = ScriptLocalization.Get(timeLeft) + ":\n" + Utils.HumanTime(secondsLeft, false, true);
        }
    }

    void UpdateDailyChallenge() {
        GetComponent<Button>().interactable = DailyChallengeHelper.Instance.FetchCompleted;

        bool hasCompleted = DailyChallengeHelper.Instance.HasCompleted;
        completeRoot.SetActive(hasCompleted);
        normalRoot.SetActive(!hasCompleted);
    }
}
