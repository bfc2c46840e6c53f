/*
 * One pooled leaderboard row that shows whichever Data object it is bound to. A profile picture
 * can reach the data later: SetSprite stores it and sets a dirty flag, and the row's Update copies
 * it into the image and clears the flag.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class LeaderboardItem : MonoBehaviour {

    public Text nameText;
    public TMPro.TextMeshProUGUI timeText;
    public Image playerIcon;
    public Image carIcon;
    public Action OnClick;

    public Data currentData { get; private set; }

    private Sprite defaultSprite;

    public void Awake() {
        defaultSprite = playerIcon.sprite;
    }

    public void Update() {

        if (currentData != null && currentData.playerIcon != null && currentData.spriteDirty) {
			playerIcon.sprite = currentData.playerIcon;
            currentData.spriteDirty = false;
        }
    }    

    public void SetData(Data data) {
        // Binding null or the same data again does nothing. Data without a picture is given the
        // row's default sprite, which then stays on that data.
        if (data != null && currentData != data) {
            data.currentItem = this;
            currentData = data;

            if (currentData.playerIcon != null)
                playerIcon.sprite = currentData.playerIcon;
            else
                currentData.SetSprite(defaultSprite);

            OnClick = data.onClick;
            nameText.text = data.rank + ". " + data.player;
            timeText.text = data.score;
            playerIcon.sprite = data.playerIcon;
            carIcon.sprite = data.carIcon;
        }
    }

    public void Click() {
        if (OnClick != null) {
            OnClick();
        }
    }

    public class Data {
        public int rank;
        public string score;
        public string player;
        public Sprite playerIcon;
        public Sprite carIcon;
        public Action onClick;
        public LeaderboardItem currentItem;
        public bool spriteDirty;

        public void SetSprite(Sprite spr) {
            playerIcon = spr;
            spriteDirty = true;
        }
    }
}
