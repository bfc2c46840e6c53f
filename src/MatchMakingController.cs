using System;
using System.Collections.Generic;
using UnityEngine;
using I2.Loc;

/// <summary>
/// League matchmaking screen. Searching starts when it opens; each player fills a slot as they
/// join the matched room, and the race starts once all are in or maxWaitForPlayers has passed.
/// </summary>
public class MatchMakingController : BaseMenuController
{
    public static event Action OnLeftMatchmaking;

    public GameObject itemPrefab;
    public Transform itemRoot;
    public int slotCount = 8;

    /// <summary>
    /// Seconds after the match is found before the race starts without the missing players.
    /// </summary>
    public float maxWaitForPlayers = 10f;

    List<MatchMakingItem> items = new List<MatchMakingItem>();

    void Awake()
    {
        for (int i = 0; i < slotCount; i++)
        {
            GameObject item = Instantiate(itemPrefab);
            item.transform.SetParent(itemRoot, false);
            items.Add(item.GetComponent<MatchMakingItem>());
        }
    }

    void OnEnable()
    {
        // The multiplayer menu shows the loading view while it checks the server.
        MenuStateController.Instance.HideLoading();
        MatchmakingHelper.OnMatchmakingUpdateFailed += OnFailed;
        MultiplayerHelper.OnJoinRoomFailed += OnFailed;
        MatchmakingHelper.Instance.StartMatchmaking();
    }

    void OnDisable()
    {
        MatchmakingHelper.OnMatchmakingUpdateFailed -= OnFailed;
        MultiplayerHelper.OnJoinRoomFailed -= OnFailed;
    }

    public override void Update()
    {
        base.Update();

        // Until the room is joined only our own player is known.
        List<MyPlayer> players = MultiplayerHelper.IsInRoom ? GameRoom.CurrentRoom.Players : new List<MyPlayer> { MyPlayer.Me };
        for (int i = 0; i < items.Count; i++)
        {
            items[i].SetInfo(i < players.Count, i < players.Count ? players[i] : null);
        }

        MatchmakingHelper helper = MatchmakingHelper.Instance;
        if (helper.IsMatchmaking && helper.MatchFound && MultiplayerHelper.IsInRoom &&
            (MultiplayerHelper.AllPlayersConnected || helper.WaitedForPlayersTime > maxWaitForPlayers))
        {
            Debug.Log("Matchmaking done, starting race on " + helper.Scene);
            // Stopped so the next visit can start a new search; the match data stays for the race.
            helper.StopMatchmaking();
            GameManager.Multiplayer(GameManager.RaceType.RACINGLEAGUE, helper.Scene);
        }
    }

    void OnFailed()
    {
        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("SERVER_ERROR"), null, true);
        OnBackButton();
    }

    /// <summary>
    /// Leaves matchmaking: the search stops, the server is told, any room is left.
    /// </summary>
    public override void OnBackButton()
    {
        MatchmakingHelper.Instance.StopMatchmaking();
        Backend.Instance.CancelMatchmaking((response) => {
            if (!response.success)
            {
                Debug.LogError("Cancel matchmaking failed");
            }
        });
        MultiplayerHelper.Disconnect();

        if (OnLeftMatchmaking != null)
        {
            OnLeftMatchmaking();
        }

        MenuStateController.Instance.OpenMenu(MenuState.MULTI);
    }
}
