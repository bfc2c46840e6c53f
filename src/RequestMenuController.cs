/*
 * Lists pending join requests for the player's clan from ClanHelper's cached response. The list is
 * drawn from the cache when the menu is enabled and drawn again after a refresh returns.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using I2.Loc;

public class RequestMenuController : BaseMenuController {

    public GameObject requestItemPrefab;
    public Transform contentRoot;

    void Start()
    {


    }

    void Update()
    {
        base.Update();
    }

    void OnEnable()
    {
        UpdateInfo();
        // The callback ignores ok and redraws from whatever response is cached.
        ClanHelper.Refresh(ok =>
        {
            UpdateInfo();
        });
    }

    void UpdateInfo()
    {
        if (ClanHelper.IsPlayerInClan())
        {
            var json = ClanHelper.LatestResponse;
            var members = json.GetArray("members");
            // Old rows are removed first so that redrawing does not duplicate them.
            Utils.RemoveChildren(contentRoot);
            for (int i = 0; i < members.Count; i++)
            {
                var member = (SimpleJson.JsonObject)members[i];
                var permissions = member.GetInt("permissions", 0);
                // Members with permissions 0, or with no permissions value, are treated as join
                // requests. Their rank value is passed in as the trophy count.
                if(permissions == 0)
                {
                    GameObject tempRequestItem = Instantiate(requestItemPrefab) as GameObject;
                    tempRequestItem.transform.SetParent(contentRoot, false);
                    DateTime joined = DateTime.Parse(member.GetString("joined", string.Empty));
                    tempRequestItem.GetComponent<RequestItemController>().SetInfo(member.GetString("username", string.Empty), member.GetInt("player", 0), member.GetInt("rank", 0), joined.ToShortDateString());
                }
                
            }
        }
    }

    public override void OnBackButton()
    {
        base.OnBackButton();
    }



}
