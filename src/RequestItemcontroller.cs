/*
 * One row for a pending clan join request. Its accept and reject buttons call the backend for the
 * stored player and remove the row when the reply status is "ok".
 */
using UnityEngine;
using TMPro;
using I2.Loc;

public class RequestItemController : MonoBehaviour
{
    public GameObject acceptButton;
    public TextMeshProUGUI text;
    public TextMeshProUGUI timestamp;

    int playerID;
    string playerName;

    void Update()
    {
        // The accept button is visible only while the clan has fewer members than the clanSize in
        // the latest clan response. A missing clanSize counts as 0, which hides the button.
        acceptButton.SetActive(ClanHelper.GetMemberCount() < MyExtensions.GetInt(ClanHelper.LatestResponse, "clanSize", 0));
    }

    public void SetInfo(string playerName, int playerID, int trophyCount, string timestamp)
    {
        this.playerName = playerName;
        this.playerID = playerID;
        text.text = string.Format(ScriptLocalization.Get("CLAN_REQUEST_TO_JOIN"), playerName) + " (" + trophyCount;
        this.timestamp.text = timestamp;
    }

    public void OnAcceptButton()
    {
        // playerID stays 0 until SetInfo stores a positive id, so a row that was never filled
        // sends nothing.
        if (playerID > 0)
        {

            // Sets the player's permission level to 3. For any status other than "ok", the row
            // stays.
            ClanHelper.SetPlayerPermissions(playerID, 3, BackendHelper.Create(BackendHelper.PopupSettings.LOADING, json =>
            {
                if (MyExtensions.GetString(json, "status", string.Empty) == "ok")
                {
                    Debug.Log("succesfully accepted to clan");
                    PopupController.Instance.ShowPlainText(ScriptLocalization.Get("JOIN_REQUEST"), string.Format(ScriptLocalization.Get("CLAN_ACCEPTED"), playerName));
                    Destroy(gameObject);
                }
            }));
        }
    }

    public void OnRejectButton()
    {
        if (playerID > 0)
        {
            ClanHelper.KickPlayer(playerID, BackendHelper.Create(BackendHelper.PopupSettings.LOADING, json =>
            {
                if (MyExtensions.GetString(json, "status", string.Empty) == "ok")
                {
                    Debug.Log("succesfully kicked from clan");
                    PopupController.Instance.ShowPlainText(ScriptLocalization.Get("JOIN_REQUEST"), string.Format(ScriptLocalization.Get("REJECTED"), playerName));
                    Destroy(gameObject);
                }
            }));
        }
    }
}
