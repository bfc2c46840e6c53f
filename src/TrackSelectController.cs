/*
 * Builds one level button per visible level plus a trailing random-level button, and stores the
 * chosen level in LevelManager before leaving the menu.
 */
using UnityEngine;

public class TrackSelectController : BaseMenuController
{
    public GameObject TrackSelectorPrefab;
    public Transform Selectors;

    LevelButton randomLevelButton;

    void Awake()
    {
        // Buttons are built only when Selectors holds fewer than two children; otherwise the
        // existing ones stay and randomLevelButton stays null.
        if (Selectors.childCount < 2)
        {
            foreach (var level in LevelManager.Instance.levels)
            {
                if (level.HiddenLevel)
                    continue;

                LevelButton button = GameObject.Instantiate(TrackSelectorPrefab).GetComponent<LevelButton>();
                button.ShowSelectedLevel = false;
                button.transform.SetParent(Selectors, false);
                button.SetContent(level);

                // Locked levels are shown but get no click handler.
                if (!level.LockedLevel)
                {
                    button.OnClick += (_level) =>
                    {
                        OnTrackSelect(_level);
                    };
                }
            }


            randomLevelButton = GameObject.Instantiate(TrackSelectorPrefab).GetComponent<LevelButton>();
            randomLevelButton.ShowSelectedLevel = false;
            randomLevelButton.transform.SetParent(Selectors, false);
            randomLevelButton.SetRandomLevel();
            randomLevelButton.OnClick += (level) =>
            {
                // A null level selects a random level.
                OnTrackSelect(null);
            };
        }
    }

    void OnEnable()
    {
        if(randomLevelButton != null)
        {
            // The random button is hidden when this menu was opened from the leaderboards.
            randomLevelButton.gameObject.SetActive(!(MenuStateController.Instance.GetMenu().prev.state == MenuState.LEADERBOARDS));
        }
    }

    public void OnTrackSelect(Level level)
    {
        if(level != null)
        {
            LevelManager.Instance.SetSelectedLevel(level);
        }
        else
        {
            LevelManager.Instance.SetRandomLevel();
        }

        // The selection is stored before OnBackButton leaves the menu.
        OnBackButton();
    }
}
