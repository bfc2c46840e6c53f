using UnityEngine;
using UnityEngine.UI;

public class CustomRaceButton : MonoBehaviour {
    private Button button;
    // Use this for initialization
    void Start() {
        button = GetComponent<Button>();
    }

    // Update is called once per frame
    void Update() {
        // Pressing is disabled only once this player is ready and a custom race is active.
        bool ready = (MyPlayer.Me.IsReadyForCustomRace && CustomRaceHelper.Instance.IsCustomRace);
        if (button != null) {
            button.interactable = !ready;
        }
    }
}
