/*
 * Drives the multiplayer menu: league browsing, match search and navigation buttons. On enable it
 * starts from the player's current league ID and pushes that league to every league header, and
 * the previous and next buttons step through LeagueManager's list. Find-match checks the player
 * ID, shows loading and hides this menu, then opens matchmaking only if the backend reports
 * online.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class MultiplayerMenuController : BaseMenuController {
    public LeaderboardController leaderboard;
    public GameObject leagueRoot;
    /// <summary>
    /// This is an index into LeagueManager.Instance.leagues; OnEnable seeds it from
    /// GetCurrentLeagueID, so that ID is used directly as a list index.
    /// </summary>
    private int currentLeague = 0;
    public List<LeagueHeaderController> leagueItems = new List<LeagueHeaderController>();

    public void Awake()
    {
        InitIndicator();
    }

    public void OnPreviousLeague() {
        ChangeLeague(-1);
    }
    public void OnNextLeague() {
        ChangeLeague(1);
    }

    public void InitIndicator()
    {
    }
    public void UpdateIndicator()
    {
    }

    private void ChangeLeague(int change)
    {
        currentLeague += change;
        // Clamping holds the index at the ends of the list: with 5 leagues at index 4, next gives
        // 5, which is clamped back to 4.
        currentLeague = Mathf.Clamp(currentLeague, 0, LeagueManager.Instance.leagues.Count - 1);

        foreach(var leagueController in leagueItems)
        {
            leagueController.UpdateLeague(LeagueManager.Instance.leagues[currentLeague]);
        }

        int currentLeagueLevel = LeagueManager.Instance.GetCurrentLeagueID();

        UpdateIndicator();
    }

    public void OnEnable()
    {
        currentLeague = LeagueManager.Instance.GetCurrentLeagueID();
        // A change of 0 only clamps the seeded index and refreshes the headers.
        ChangeLeague(0);
    }

    public override void OnBackButton() {
        Debug.Log("multiplayer back");
        MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
    }

    // Update is called once per frame
    public void Update() {
        base.Update();
    }

    public void OnFindMatchButton() {
        // IDs of 1 or less stop here, before loading is shown, so the menu stays visible and only
        // an error popup appears.
        if(MyPlayer.Me.ID <= 1)
        {
            Debug.LogError("Player ID not valid");
            Debug.LogError("Cannot join room with player id " + MyPlayer.Me.ID);
            PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("ERROR"),
                I2.Loc.ScriptLocalization.Get("SERVER_ERROR"), null, true);
            return;
        }
        MenuStateController.Instance.ShowLoading();
        // The menu stays hidden while the status check runs; only the offline branch below turns
        // it back on.
        gameObject.SetActive(false);
        Backend.Instance.StatusCheck((isOnline) => {
            // The menu state may have changed by the time the callback runs, so it acts only while
            // the state is still MULTI or EMPTY and otherwise just logs the state.
            if (MenuStateController.Instance.GetMenu().state==MenuState.MULTI || MenuStateController.Instance.GetMenu().state == MenuState.EMPTY) {
                if (MenuStateController.Instance.GetMenu().state == MenuState.EMPTY)
                    Debug.LogError("this shouldn't happen, for some reason happens sometimes");
                if (isOnline)
                {
                    MenuStateController.Instance.OpenMenu(MenuState.MATCHMAKING);
                }
                else
                {
                    MenuStateController.Instance.HideLoading();
                    gameObject.SetActive(true);
                    PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("SERVER_ERROR"), null, true);
                }
            } else {
                Debug.LogError("matchmaking stuck at loading, current state: " + MenuStateController.Instance.GetMenu().state.ToString());
            }
        });


    }
    public void OnProfileButton()
    {
        Debug.Log("not implemented yet!");
    }
    public void OnGarageButton() {
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
	}
	public void OnCustomButton() {
		MenuStateController.Instance.OpenMenu(MenuState.JOIN_CREATE);
    }

    public void OnLeaderboardsButton() {
        MenuStateController.Instance.OpenMenu(MenuState.TOP_PLAYERS);
    }

    public void OnLeagueInfo() {
		MenuStateController.Instance.OpenMenu(MenuState.LEAGUES);
    }

    public void OnChestUpgradeButton() {
		MenuStateController.Instance.OpenMenu(MenuState.CLAN_MENU);
    }

}
