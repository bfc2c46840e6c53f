/*
 * Shows one player row in a custom race lobby: the ready mark, a background colour that marks the
 * master, a car icon and profile picture from the player's metadata, and a name split from its
 * leading colour-tagged prefix. SetInfo is given the player and stores it; Update rereads the name
 * from that stored player each frame, and KickPlayer acts on it.
 */
using SimpleJson;
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class CustomRacePlayerItem : MonoBehaviour {
    public Text playerName;
    public TextMeshProUGUI tag;

    public GameObject readyIcon;
    public Image playerIcon;
    public Image carIcon;
    public Sprite defaultPlayerIcon;

    public Color normalColor;
    public Color masterColor;

    private MyPlayer currentPlayer;
    
    public void SetInfo(MyPlayer player) {
        readyIcon.SetActive(player.Metadata.GetBool("isReadyCustomRace"));


        if (player.IsMaster) {
            this.GetComponent<Graphic>().color = masterColor;
        } else {
            this.GetComponent<Graphic>().color = normalColor;
        }

 
        if (player.Metadata.ContainsKey("car")) {
            string car = player.Metadata.GetString("car", string.Empty);
            StoredCar storedCar = CarManager.Instance.FindCar(car);

            carIcon.sprite = storedCar.icon;
        }
        // The picture is requested only when the row gets a different player, so repeated SetInfo
        // calls for the same player do not fetch it again.
        if (player != currentPlayer) {
            currentPlayer = player;
            Profile.GetProfilePic(player.Metadata.GetString("facebook"), player.Metadata.GetString("social"), 
                (sprite) => {
                    // The image reference is checked before use because the callback may arrive
                    // later; a null sprite falls back to the default icon.
                    if (playerIcon != null) {
                        if (sprite != null) {
                            playerIcon.sprite = sprite;
                        } else {
                            playerIcon.sprite = defaultPlayerIcon;
                        }
                    }

                }, ProfilePictureSize.LARGE);
        }

    }

    public void KickPlayer() {
        // Only the master may kick, and never itself.
        if (MyPlayer.Me.IsMaster && currentPlayer != MyPlayer.Me) {
            PopupController.Instance.ConfirmationPopup("Kick player", "You are about to kick " + playerName.text + ". Are you sure?", (ok) => {
                if (ok) {
                    MultiplayerHelper.KickPlayer(currentPlayer);
                }
            });
        }
    }

    void UpdateUserName() {
        if (currentPlayer == null) {
            return;
        }

        string username = currentPlayer.Username;

        int firstIndexOfTagEnd = username.IndexOf("</color>");
        if(firstIndexOfTagEnd >= 0) {
            // Adds the length of "</color>" (8) so the tag keeps its closing tag:
            // "<color=green>[AB]</color> Name" gives tag "<color=green>[AB]</color>" and name "
            // Name".
            firstIndexOfTagEnd = firstIndexOfTagEnd + 8;
            this.playerName.text = username.Substring(firstIndexOfTagEnd);
            this.tag.text = username.Substring(0, firstIndexOfTagEnd);
        } else {
            this.playerName.text = username;
            this.tag.text = string.Empty;
        }
    }

    // Update is called once per frame
    void Update() {
        UpdateUserName();
    }
}
