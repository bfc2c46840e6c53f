/*
 * Shows a scrolling leaderboard of players, clans or legendary players through a small pool of
 * recycled rows. RefreshLeaderboard clears cached data and requests a page of ranks, and the
 * response callback turns entries into row data in dataList and then redraws every row. LateUpdate
 * turns the scroll offset into a row index, rotates pooled rows one step as the view moves, and
 * requests another 100 ranks near the edge of the cached range.
 */
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TopPlayersController : BaseMenuController
{
    public enum ListState
    {
        PLAYERS,
        CLANS,
        HALL_OF_FAME
    };


    /// <summary>
    /// Maps the filter saved for the current tab to a request filter: "local" becomes the player's
    /// own country from the profile, "friends" stays, and any other value becomes "ALL".
    /// </summary>
    public string countryFilter
    {
        get
        {
            string filter = CloudPlayerPrefs.Instance.GetString("topPlayersFilter", "Global");
            if (currentState == ListState.CLANS) filter = CloudPlayerPrefs.Instance.GetString("topClansFilter", "Global");
            else if (currentState == ListState.HALL_OF_FAME) filter = CloudPlayerPrefs.Instance.GetString("hallOfFameFilter", "Global");

            filter = filter.ToLower();

            if (filter == "local")
                return Profile.GetProfile().root.GetString("country");           
            else if (filter == "friends")
                return "friends";
            else                                        // global
                return "ALL";
        }
    }
    public RectTransform itemRoot;
    public GameObject tempContent;
    public GameObject itemPrefab;
    public GameObject infoPrefab;
    public Transform topBar;
    public GameObject loadingIcon;

    public MyDropDown filterDropDown;

    /// <summary>
    /// Spacer that sits above the pooled rows; its preferred height is the number of rows scrolled
    /// past times itemHeight, so visible rows line up with their ranks.
    /// </summary>
    LayoutElement layoutElement;
    /// <summary>
    /// Row data keyed by zero-based list position, so rank 1 is key 0; pages accumulate until
    /// RefreshLeaderboard empties it.
    /// </summary>
    Dictionary<int, TopPlayerItem.Data> dataList = new Dictionary<int, TopPlayerItem.Data>();
    List<TopPlayerItem> itemList = new List<TopPlayerItem>();

    public ListState currentState = ListState.PLAYERS;

    int currentIndex = 0;
    int startRank = 1;
    int rankCount = 100;
    /// <summary>
    /// Set to true before each request so LateUpdate cannot page again until the response, which
    /// clears it only when a full page of rankCount entries came back.
    /// </summary>
    bool maxReached = true;
    int currentStart = 0;
    /// <summary>
    /// Set by RefreshLeaderboard so the first response after a reload redraws all rows; later page
    /// responses only extend dataList.
    /// </summary>
    bool updateOnRequest = false;
    /// <summary>
    /// Raised by RefreshLeaderboard so responses to requests made for an earlier list are ignored.
    /// </summary>
    int listVersion = 0;

    int itemCount = 8;
    float itemHeight = 74;

    void Awake()
    {
        CreateItems(itemCount);
        filterDropDown.onValueChanged += OnFilter;
    }

    void OnEnable()
    {
        UpdateDropDown();

        if(LevelManager.Instance.IsSelectedLevelRandom && LevelManager.Instance.LastPlayedLevel != null)
        {
            LevelManager.Instance.SetSelectedLevel(LevelManager.Instance.LastPlayedLevel);
        }
        else
        {
            LevelManager.Instance.ClearRandom();
        }

        RefreshLeaderboard(1, 100);
    }

    void UpdateDropDown()
    {
        // Players and Hall of Fame offer three filters, the clan tab only GLOBAL; the saved choice
        // becomes the initial selection.
        if (currentState == ListState.PLAYERS || currentState == ListState.HALL_OF_FAME)
        {
            string key = currentState == ListState.PLAYERS ? "topPlayersFilter" : "hallOfFameFilter";

            string cachedCountry = CloudPlayerPrefs.Instance.GetString(key, "GLOBAL");
            filterDropDown.CreateItems(new string[] { "GLOBAL", "LOCAL", "FRIENDS" }, cachedCountry);
        }
        else if(currentState == ListState.CLANS)
        {
            string cachedCountry = CloudPlayerPrefs.Instance.GetString("topClansFilter", "GLOBAL");            
            filterDropDown.CreateItems(new string[] { "GLOBAL" }, cachedCountry);
        }       
    }

    void GetRanks(bool friends, System.Action<JsonArray> callback)
    {
        bool legends = currentState == ListState.HALL_OF_FAME;

        if(friends)
        {
            HighscoreHelper.FetchFriendRanks(callback, false, legends);
        }
        else
        {
            // The rank range goes as text, e.g. startRank 101 with rankCount 100 gives "101-200".
            HighscoreHelper.FetchRanks(startRank + "-" + (startRank + rankCount - 1), countryFilter, legends ,callback, false);
        }                 
    }
    void CreateItems(int count)
    {
        // The spacer is created first so it stays the root's first child, with the rows after it
        // in order; UpdateData relies on this when it uses sibling index 1.
        GameObject parentLayout = new GameObject();
        parentLayout.transform.SetParent(itemRoot.transform, false);
        layoutElement = parentLayout.AddComponent<LayoutElement>();

        for (int i = 0; i < count; i++)
        {
            GameObject item = GameObject.Instantiate(itemPrefab);
            item.transform.SetParent(itemRoot.transform, false);

            TopPlayerItem topPlayerItem = item.GetComponent<TopPlayerItem>();
            itemList.Add(topPlayerItem);

            item.GetComponent<RectTransform>().sizeDelta = new Vector2(itemRoot.GetComponent<RectTransform>().rect.width - 8, 70);
            item.SetActive(false);
        }
    }

    int GetRank(JsonObject profile)
    {        
        // In the Hall of Fame the legendary trophy count stands in for rank; this value is both
        // the score shown and what the friends merge compares.
        if (currentState == ListState.HALL_OF_FAME)
            return profile.GetInt("legendaryTrophies");
        else
            return profile.GetInt("rank");
    }
    void UpdateLeaderboards()
    {  
        if(currentState == ListState.PLAYERS || currentState == ListState.HALL_OF_FAME)
        {
            bool friends = countryFilter == "friends";
            int version = listVersion;
            GetRanks(friends, (JsonArray ranks) => {
                if (version != listVersion) return;
                bool playerFound = false;
                // startRank is read when the response arrives and counted up from, so the first
                // entry lands on key startRank - 1.
                int startRank = this.startRank;
                foreach (JsonObject rank in ranks)
                {
                    if (rank.GetString("device") == Backend.Instance.myDevice)
                    {
                        playerFound = true;
                    }
                    else if(friends && !playerFound && GetRank(Profile.GetProfile().root) >= GetRank(rank))
                    {
                        // In friends mode the player's own entry goes before the first friend
                        // whose value it meets or beats, pushing later friends down one rank; e.g.
                        // friends at 500 and 300 with the player at 400 give 500, 400, 300.
                        dataList[startRank - 1] = GetRankData(Profile.GetProfile().root, startRank);
                        startRank++;
                        playerFound = true;
                    }

                    dataList[startRank - 1] = GetRankData(rank, startRank);
                    startRank++;
                }

                if (friends && !playerFound)
                {
                    // A player who beat no friend and was not in the response is appended last.
                    dataList[startRank - 1] = GetRankData(Profile.GetProfile().root, startRank);
                }

                loadingIcon.SetActive(false);
                maxReached = ranks.Count < rankCount;
                // Only the first response after a reload redraws every row from the top.
                if (updateOnRequest)
                {
                    updateOnRequest = false;
                    UpdateData(0);
                }
            });
        }
        else if(currentState == ListState.CLANS)
        {
            int version = listVersion;
            // Clans are requested by zero-based offset and count, with the offset clamped at 0.
            ClanHelper.ListClans(Mathf.Max(startRank-1,0), rankCount, (Backend.JsonResponse response) => {
                if (version != listVersion) return;
                Debug.Log("clans from "+startRank+" to "+(startRank+rankCount));
                Debug.Log(response.json.ToString());
                int listStart = startRank;

                JsonArray clans = response.json.GetArray("clans");
                foreach (JsonObject clan in clans)
                {
                    dataList[listStart - 1] = GetClanRankData(clan, listStart);
                    listStart++;
                }

                loadingIcon.SetActive(false);
                maxReached = clans.Count < rankCount;
                if (updateOnRequest)
                {
                    updateOnRequest = false;
                    UpdateData(0);
                }
            });
        }
    }

    TopPlayerItem.Data GetClanRankData(JsonObject clan, int rank)
    {
        // Clan colour comes from the icon's hex string, defaulting to "FF0000", and the sprite is
        // picked from clanIcons by iconID, defaulting to index 0.
        JsonObject iconInfo = clan.GetJson("icon");
        Color color = ChatItem.HexToColor(iconInfo.GetString("color", "FF0000"));
        Sprite clanSprite = MenuStateController.Instance.clanIcons[iconInfo.GetInt("iconID", 0)];
        int clanID = clan.GetInt("id");

        TopPlayerItem.Data topPlayerData = new TopPlayerItem.Data
        {
            score = clan.GetString("clanScore", string.Empty),
            player = false,
            name = rank + ". " + Utils.UsernameWithClanTag(clan.GetString("name", string.Empty), clan.GetString("tag", string.Empty)),
            bgColor = color,
            clanSprite = clanSprite,
            onClick = () =>
            {
                Debug.Log("pressed clan button");

                // Clicking loads the clan's member list behind a cancellable loading popup, passes
                // the JSON to ClanProfileMenuController through a static field, then opens the
                // clan profile menu.
                ClanHelper.ListPlayers(clanID, BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL,
                    (JsonObject json) =>
                    {
                        Debug.Log("clan profile info: " + json);
                        ClanProfileMenuController.clanJson = json;
                        MenuStateController.Instance.OpenMenu(MenuState.CLAN_PROFILE_MENU);
                    }, "LOADING_CLAN_PROFILE", "WAITING_FOR_SERVER"));
            }
        };

        return topPlayerData;
    }

    TopPlayerItem.Data GetRankData(JsonObject user, int rank)
    {
        string dev = user.GetString("device");
        int trophies = GetRank(user);

        TopPlayerItem.Data topPlayerData = new TopPlayerItem.Data
        {
            score = trophies.ToString(),
            player = true,
            name = rank + ". " + Utils.UsernameWithClanTag(user.GetString("username"), user.GetString("clanTag")),
            onClick = () =>
            {
                Backend.Instance.GetPlayerProfile(dev, BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL,
                (JsonObject json) =>
                {
                    if (dev == Backend.Instance.myDevice)
                    {
                        ProfileData.ProfileToShow = null;
                    }
                    else
                    {
                        var profileTmp = json.GetJson("profile");
                        // Copies the economy.xp value to a top-level "exp" key before the JSON
                        // becomes a Profile.
                        profileTmp["exp"] = profileTmp.GetJson("economy").GetJson("xp");

                        ProfileData.ProfileToShow = new Profile(profileTmp);
                    }
                    MenuStateController.Instance.OpenMenu(MenuState.PROFILE);
                }, "LOADING_PROFILE", "WAITING_FOR_SERVER"));
            }
        };

        string facebookID = user.GetString("facebook");
        string playerSocial = user.GetString("social");
        // The profile picture arrives asynchronously and is handed to the data object only when a
        // non-null sprite passes the texture width check.
        Profile.GetProfilePic(facebookID, playerSocial, (Sprite sprite) =>
        {
            if (sprite != null && topPlayerData != null && sprite.texture.width != 8)
            {
                topPlayerData.SetSprite(sprite);
            }
        }, ProfilePictureSize.SMALL);

        topPlayerData.legendary = currentState == ListState.HALL_OF_FAME;

        return topPlayerData;
    }

    void UpdateItemPositionManual()
    {
        // Rows start 4 units from the left and 2 below the spacer, then step down by itemHeight;
        // e.g. currentStart 3 gives a 222 spacer, the first row at -224 and a root height of 222 +
        // 8 × 74 = 814.
        Vector3 startPos = new Vector3(4, 0);

        startPos.y = -layoutElement.preferredHeight - 2;


        for (int i = 0; i < itemList.Count; i++)
        {
            itemList[i].transform.localPosition = startPos;
            startPos.y -= itemHeight;

        }       

        itemRoot.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layoutElement.preferredHeight + itemList.Count * itemHeight);

    }

    void UpdateData(int offset, bool force = true)
    {
        // A non-forced call with the view at most one row from the pooled window rotates a single
        // row; a larger jump or a forced call refills every row.
        if (Mathf.Abs(currentIndex - currentStart) <= 1 && !force)
        {
            if (currentIndex < currentStart)     // scroll up
            {
                currentStart = Mathf.Max(currentIndex + offset, 0);

                itemList.Insert(0, itemList[itemList.Count-1]);
                itemList.RemoveAt(itemList.Count - 1);

                TopPlayerItem updatedItem = itemList[0];
                // Index 1 keeps the moved row right after the spacer.
                updatedItem.transform.SetSiblingIndex(1);

                int index = currentIndex + offset ;
                if (dataList.ContainsKey(index))
                {
                    updatedItem.gameObject.SetActive(true);

                    // update data
                    updatedItem.SetData(dataList[index]);
                }
                else
                    updatedItem.gameObject.SetActive(false);

            }
            else               // scroll down
            {
                currentStart = Mathf.Max(currentIndex + offset, 0);

                // The row moved to the bottom shows the entry itemCount - 1 rows below the new
                // top, e.g. key 10 when currentIndex is 3 and offset is 0.
                itemList.Add(itemList[0]);
                itemList.RemoveAt(0);

                TopPlayerItem updatedItem = itemList[itemList.Count - 1];
                updatedItem.transform.SetAsLastSibling();

                int index = currentIndex + offset + (itemList.Count-1);

                if (dataList.ContainsKey(index))
                {
                    updatedItem.gameObject.SetActive(true);

                    // update data
                    updatedItem.SetData(dataList[index]);
                }
                else
                    updatedItem.gameObject.SetActive(false);
            }
        }
        else   // update everything!  
        {
            // Full refill: pooled row i shows key currentStart + i and is hidden where no entry
            // exists.
            currentStart = Mathf.Max(currentIndex + offset, 0);
            for (int i = 0; i < itemList.Count; i++)
            {
                int itemIndex = currentStart + i;

                if(dataList.ContainsKey(itemIndex))
                {
                    itemList[i].gameObject.SetActive(true);
                    itemList[i].SetData(dataList[itemIndex]);
                }
                else
                {
                    itemList[i].gameObject.SetActive(false);
                }
            }
        }

        layoutElement.preferredHeight = currentStart * itemHeight;
        UpdateItemPositionManual();
    }

    void LateUpdate()
    {
        // Integer division turns the root's upward scroll into a row index, e.g. y = 160 gives 160
        // / 74 = 2; negative overscroll ends up at 0.
        currentIndex = Mathf.Max(0, Mathf.CeilToInt(itemRoot.localPosition.y) / (int)itemHeight);

        if (currentIndex < currentStart && dataList.ContainsKey(currentIndex))
        {
            UpdateData(0, false);
        }

        // Equivalent to currentIndex > currentStart; a row rotates only if the entry for the last
        // pooled position exists.
        if (currentIndex + (itemCount - 1) >= currentStart + itemCount && dataList.ContainsKey(currentIndex + (itemCount - 1)))
        {
            UpdateData(0, false);
        }



        // if filter is not friends, query new data when needed
        if (countryFilter != "friends")
        {
            // When the entry 50 rows below the view is missing, the next 100 ranks are requested;
            // e.g. at index 50 with ranks 1-100 cached, key 100 is missing so ranks 101-200 are
            // fetched.
            if (!maxReached && !dataList.ContainsKey(currentIndex + 50))     // move down to get lower ranks when needed
            {
                maxReached = true;
                startRank += 100;
                UpdateLeaderboards();
            }
            else if (!maxReached && !dataList.ContainsKey(Mathf.Max(0, currentIndex - 50)))    // move up to get higher ranks when needed
            {
                // Pages back by 100 when the entry 50 rows above the view, clamped to key 0, is
                // missing.
                maxReached = true;
                startRank -= 100;
                UpdateLeaderboards();
            }
        }
    }

    public override void OnBackButton()
    {
        MenuStateController.Instance.OpenMenu(MenuState.MULTI);
    }

    public void OnFilter(string filter)
    {
        if (currentState == ListState.PLAYERS)
            CloudPlayerPrefs.Instance.SetString("topPlayersFilter", filter);
        else if (currentState == ListState.CLANS)
            CloudPlayerPrefs.Instance.SetString("topClansFilter", filter);
        else if (currentState == ListState.HALL_OF_FAME)
            CloudPlayerPrefs.Instance.SetString("hallOfFameFilter", filter);


        itemRoot.localPosition = Vector3.zero;
        RefreshLeaderboard(1, 100);
    }

    void RefreshLeaderboard(int startRank, int count)
    {
        this.startRank = startRank;
        this.rankCount = count;
        // Blocks paging in LateUpdate until the first response decides whether more pages exist.
        maxReached = true;

        loadingIcon.SetActive(true);
        for (int i = 0; i < itemList.Count; i++)
        {
            itemList[i].gameObject.SetActive(false);
        }

        dataList.Clear();
        listVersion++;
        updateOnRequest = true;

        UpdateLeaderboards();
    }

    public void SelectTab(int index)
    {
        // Indexes 0, 1 and 2 select players, clans and Hall of Fame; any other index keeps the
        // current tab but still reloads.
        if (index == 0) currentState = ListState.PLAYERS;
        else if (index == 1) currentState = ListState.CLANS;
        else if (index == 2) currentState = ListState.HALL_OF_FAME;

        UpdateDropDown();

        // Expects topBar to have at least three children, each with a ButtonHelper and a
        // TextMeshProUGUI; the active tab label turns white, the others grey.
        for (int i = 0; i < 3; i++)
        {
            bool active = index == i;

            ButtonHelper button = topBar.GetChild(i).GetComponent<ButtonHelper>();
            topBar.GetChild(i).GetComponent<TextMeshProUGUI>().color = active ? new Color(1, 1, 1) : new Color(0.5f, 0.5f, 0.5f);
            button.UpdateColors();
        }

        itemRoot.localPosition = Vector3.zero;
        RefreshLeaderboard(1, 100);
    }
}
