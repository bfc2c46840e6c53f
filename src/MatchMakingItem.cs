/*
 * One matchmaking slot showing a player's name, profile picture and ready state. OnEnable empties
 * the slot, Update polls the ready flag every frame, and SetInfo fills or empties the slot.
 */
using UnityEngine;
using UnityEngine.UI;

public class MatchMakingItem : MonoBehaviour {

    public TMPro.TextMeshProUGUI nameText;
    public Image icon;
    public Sprite defaultIcon;
    public GameObject readyIndicator;

    private MyPlayer currentPlayer;

    void OnEnable() {
        SetInfo(false, null);
    }

    void Update() {
        readyIndicator.SetActive(currentPlayer != null && currentPlayer.IsReadyForCustomRace);

    }

    public void SetInfo(bool active, MyPlayer player) {

        // Visuals change only when the active state flips. Emptying the slot shows the default
        // icon at 20% opacity and forgets the player, so the player's picture loads again when
        // they return.
        if (nameText.gameObject.activeInHierarchy != active) {
            nameText.gameObject.SetActive(active);
            if (active) {
                icon.color = Color.white;
            } else {
                currentPlayer = null;

                icon.sprite = defaultIcon;
                icon.color = new Color(1, 1, 1, 0.2f);
            }
        }
        if (player != null && player != currentPlayer) {
            nameText.text = player.Username;
            // The icon check guards a callback that may arrive after the slot is destroyed. A
            // missing picture falls back to defaultIcon.
            Profile.GetProfilePic(player.Metadata.GetString("facebook", string.Empty), player.Metadata.GetString("social", string.Empty), (sprite) => {
                if (icon != null) {
                    icon.sprite = (sprite == null ? defaultIcon : sprite);
                }
            }, ProfilePictureSize.LARGE);
            currentPlayer = player;
        }
    }
}
