/*
 * Button for a level showing its localized name, type, length, country and best time, or dashes
 * and a special icon for a random level. When enabled it can mirror LevelManager's selected level,
 * and clicking passes the level, or null for random, to the OnClick callback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class LevelButton : MonoBehaviour {
    public TextMeshProUGUI FriendlyName;
    /// <summary>
    /// True after SetRandomLevel, false after SetContent; Click uses it to send null.
    /// </summary>
    public bool isRandomLevel { get; private set; }

    private Level level;
    public Sprite randomLevelSprite;
    public TextMeshProUGUI type;
    public TextMeshProUGUI length;
    public TextMeshProUGUI difficulty;
    public TextMeshProUGUI personalBest;
    public Image levelIcon;

    public System.Action<Level> OnClick;

    public bool ShowSelectedLevel = true;

    private void OnEnable() {
        // With ShowSelectedLevel off, the button keeps whatever SetContent or SetRandomLevel last
        // set.
        if (ShowSelectedLevel) {
            if (LevelManager.Instance.IsSelectedLevelRandom) {
                SetRandomLevel();
            } else {
                SetContent(LevelManager.Instance.GetSelectedLevel());
            }
        }
    }

    public void SetContent(Level level) {
        isRandomLevel = false;
        this.level = level;
        FriendlyName.text = ScriptLocalization.Get(level.levelID);
        float bestTime = HighscoreHelper.GetBestTime(level.SceneName);
        // A negative best time is shown as zero.
        if (bestTime < 0) {
            bestTime = 0f;
        }

        type.text = ScriptLocalization.Get(level.Type);
        length.text = level.Length.ToString();
        // The difficulty label shows the level's country.
        difficulty.text = level.Country.ToString();
        personalBest.text = Utils.HumanTime(bestTime, true, false);
        levelIcon.sprite = level.Sprite;
    }

    public void SetRandomLevel() {
        isRandomLevel = true;
        FriendlyName.text = ScriptLocalization.Get("RANDOM_TRACK");
        type.text = "-";
        length.text = "-";
        personalBest.text = "-";
        difficulty.text = "-";
        levelIcon.sprite = randomLevelSprite;
    }

    public void Click() {
        if (OnClick != null) {
            if (isRandomLevel) {
                OnClick(null);
            } else {
                OnClick(level);
            }
        }
    }
}
