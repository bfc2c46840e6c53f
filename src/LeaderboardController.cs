/*
 * Time-trial leaderboard that shows many ranks through 8 recycled rows. Score pages of 100 ranks
 * fill dataList, keyed by rank minus one. LateUpdate turns the scroll offset into the first
 * visible index, recycles rows through UpdateData and requests neighbouring pages when the data
 * runs out. Filter, tab and enable changes all go through RefreshLeaderboard, and its requestId
 * makes older responses be dropped.
 */
using UnityEngine;
using I2.Loc;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using System.Linq;

public class LeaderboardController : BaseMenuController {

    public RectTransform itemRoot;
    public GameObject itemPrefab;
    public Transform topBar;
    public Sprite defaultPlayerIcon;
    public GameObject loadingIcon;
    public MyDropDown dropDownFilter;

    private float itemHeight = 74.0f;

    private LayoutElement layoutElement;
    private int currentIndex;
    private bool updateOnRequest;
    private int requestId;
    private int currentStart;
    private int startRank = 1;
    private int rankCount = 100;
    
    private bool maxReached = true;

    /// <summary>
    /// Row data keyed by rank minus one, so rank 1 is key 0; this is also the index the scroll
    /// position maps to. Later pages are added to it, and only a refresh clears it.
    /// </summary>
    private Dictionary<int, LeaderboardItem.Data> dataList = new Dictionary<int, LeaderboardItem.Data>();
    private List<LeaderboardItem> itemList = new List<LeaderboardItem>();

    private int itemCount = 8;

    /// <summary>
    /// Maps the stored filter, compared in lower case, to the value sent with the request. "local"
    /// becomes the profile's country, which is empty when unset; "friends" stays "friends";
    /// anything else means ALL.
    /// </summary>
    public string countryFilter {
        get {
            string countryFilter = CloudPlayerPrefs.Instance.GetString("timeTrialFilter", "GLOBAL");
            countryFilter = countryFilter.ToLower();
            if (countryFilter == "local")
                return Profile.GetProfile().root.GetString("country", string.Empty);
            else if (countryFilter == "friends")
                return "friends";
            return "ALL";
        }
    }

    /// <summary>
    /// Stored in device-local PlayerPrefs rather than cloud prefs, and defaults to on.
    /// </summary>
    public bool onlyMyCar {
        get {
            return PlayerPrefs.GetInt("myCarOnlyLeaderboards", 1) > 0;
        }
        set {
            PlayerPrefs.SetInt("myCarOnlyLeaderboards", value ? 1 : 0);
        }
    }

    void Awake() {
        CreateItems(itemCount);

        string currentFilter = CloudPlayerPrefs.Instance.GetString("timeTrialFilter", "GLOBAL");

        dropDownFilter.CreateItems(new string[] { "GLOBAL", "LOCAL", "FRIENDS" }, currentFilter);
        dropDownFilter.onValueChanged += OnFilter;

        // SelectTab also starts the first fetch.
        if (onlyMyCar)
            SelectTab(0);
        else
            SelectTab(1);
    }
    /// <summary>
    /// A random level selection is replaced by the last played level before scores are fetched for
    /// the selected scene. This refresh supersedes any request started in Awake through the
    /// requestId check.
    /// </summary>
    void OnEnable() {
        if (LevelManager.Instance.IsSelectedLevelRandom && LevelManager.Instance.LastPlayedLevel != null)
            LevelManager.Instance.SetSelectedLevel(LevelManager.Instance.LastPlayedLevel);
        else
            LevelManager.Instance.ClearRandom();
        RefreshLeaderboard(1, 100);
    }

    void GetScores(bool friends, Action<List<Highscore>> callback) {
        string levelName = LevelManager.Instance.GetSelectedLevel().SceneName;

        // Friends scores ignore the page window. The global or country query asks for rankCount
        // ranks from startRank, filtered by the car's prefab name, or by "0" when all cars are
        // shown.
        if (friends)
            HighscoreHelper.FetchFriendScores(levelName, callback, false);
        else {
            int carID = CarManager.Instance.GetSelectedCarID() + 1;
            HighscoreHelper.FetchHighscores(levelName,
            countryFilter,
            startRank,
            rankCount,
            (onlyMyCar ? CarManager.Instance.GetSelectedCar().prefabName : ("0")),
            callback, false);
        }
    }

    void CreateItems(int count) {

        // An empty first child whose LayoutElement height equals the rows scrolled past above the
        // pooled rows. UpdateData and UpdateItemPositionManual rely on it staying at sibling index
        // 0.
        GameObject item = new GameObject();
        item.transform.SetParent(itemRoot.transform, false);
        layoutElement = item.AddComponent<LayoutElement>();

        for (int i = 0; i < count; ++i) {
            GameObject newItem = Instantiate(itemPrefab) as GameObject;
            newItem.transform.SetParent(itemRoot.transform, false);
            LeaderboardItem newItemScript = newItem.GetComponent<LeaderboardItem>();

            itemList.Add(newItemScript);
            // Rows are 70 high on a 74 step and 8 narrower than the root, which leaves 4 on each
            // side. They stay hidden until data is bound.
            newItem.GetComponent<RectTransform>().sizeDelta = new Vector2(itemRoot.GetComponent<RectTransform>().rect.width - 8, 70);

            newItem.SetActive(false);
        }

    }

    void UpdateLeaderboards() {

        string levelName = LevelManager.Instance.GetSelectedLevel().SceneName;
        bool friends = (countryFilter == "friends");
        // Captured so the callback can tell whether a refresh happened while the request was in
        // flight.
        int request = requestId;

        GetScores(friends, (list) => {
            // A response from before the latest refresh belongs to an older filter or tab.
            if (request != requestId)
                return;
            int rankCounter = -1;

            foreach (Highscore score in list) {
                // The car filter is also applied here. A skipped entry does not advance the
                // friends numbering.
                if (onlyMyCar && score.filterData != CarManager.Instance.GetSelectedCar().prefabName)
                    continue;

                // Friends results are numbered 1, 2, 3 in the order received; other boards keep
                // the server rank.
                if (friends) {
                    if (rankCounter == -1)
                        rankCounter = 1;
                    else
                        rankCounter++;
                } else {
                    rankCounter = score.rank;
                }

                Sprite carSprite = CarManager.Instance.FindCar(score.filterData).icon;
                Highscore _score = score;
                TimeSpan t = TimeSpan.FromSeconds(score.score);
                // For example, 83.456 seconds formats as 1:23.456, with the separators drawn
                // smaller.
                string time = string.Format("{0}<size=18>:</size>{1:00}<size=18>.</size>{2:000}", (int)t.TotalMinutes, t.Seconds, t.Milliseconds);
                LeaderboardItem.Data data = new LeaderboardItem.Data() {
                    rank = rankCounter,
                    score = time,
                    player = score.player,
                    carIcon = carSprite,
                    onClick = () => PopupController.Instance.ShowTimeTrial(_score, score.player, time)
                };

                // Rank 101 lands at key 100. A page that is fetched again overwrites its keys.
                dataList[rankCounter - 1] = data;
                // The picture arrives later. SetSprite only marks the data dirty, and whichever
                // row shows this data applies the picture in its own Update. Sprites whose texture
                // is 8 pixels wide are not applied.
                Profile.GetProfilePic(score.facebook, score.social, (sprite) => {
                    if (sprite != null && data != null) {
                        if (sprite.texture.width != 8)
                            data.SetSprite(sprite);
                    }
                }, ProfilePictureSize.SMALL);
            }

            loadingIcon.SetActive(false);

            // A page shorter than rankCount stops LateUpdate from requesting more pages; a full
            // page turns paging back on.
            maxReached = (list.Count < rankCount);

            // Only the first response after a refresh rebinds every row from the top. Later pages
            // just fill dataList and show up as rows are recycled.
            if (updateOnRequest) {
                updateOnRequest = false;
                UpdateData(0);
            }
        });

    }

    void UpdateItemPositionManual() {
        // Rows sit 4 in from the left and start 2 below the spacer. With currentStart 10 the
        // spacer is 740 high, so rows are placed at y = -742, -816 and so on, and the root grows
        // to 740 + 8 × 74 = 1332.
        Vector3 currentPosition = new Vector3(4, 0, 0);
        currentPosition.y = -layoutElement.preferredHeight - 2;

        for (int i = 0; i < itemList.Count; ++i) {
            itemList[i].transform.localPosition = currentPosition;
            currentPosition.y -= itemHeight;
        }

        itemRoot.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layoutElement.preferredHeight + itemList.Count * itemHeight);
    }

    void UpdateData(int offset, bool force = true) {

        // Just update current positions
        if (Mathf.Abs(currentIndex - currentStart) <= 1 && !force) {
            // When scrolling back one row, the last pooled row moves to the front, is placed at
            // sibling index 1 just after the spacer, and is bound to the row at currentIndex.
            if (currentIndex < currentStart) {
                // Drag up
                currentStart = Mathf.Max(currentIndex + offset, 0);

                // Move scroll to last index
                itemList.Insert(0, itemList[itemList.Count - 1]);
                itemList.RemoveAt(itemList.Count - 1);

                LeaderboardItem movedRect = itemList[0];
                movedRect.transform.SetSiblingIndex(1);

                int newDataIndex = currentIndex + offset;
                if (dataList.ContainsKey(newDataIndex)) {
                    movedRect.gameObject.SetActive(true);
                    movedRect.SetData(dataList[newDataIndex]);
                } else {
                    movedRect.gameObject.SetActive(false);
                }
            } else {
                // Drag down
                currentStart = Mathf.Max(currentIndex + offset, 0);

                // Move first scroll to last
                itemList.Add(itemList[0]);
                itemList.RemoveAt(0);

                LeaderboardItem movedRect = itemList[itemList.Count - 1];
                movedRect.transform.SetAsLastSibling();

                // The moved row is the last of the 8 visible rows, so with currentIndex 5 it shows
                // key 12.
                int newDataIndex = currentIndex + offset + (itemList.Count - 1);
                if (dataList.ContainsKey(newDataIndex)) {
                    movedRect.gameObject.SetActive(true);
                    movedRect.SetData(dataList[newDataIndex]);
                } else {
                    movedRect.gameObject.SetActive(false);
                }
            }
        }

        // Update all
        else {
            // Update current change
            currentStart = Mathf.Max(currentIndex + offset, 0);
            // Row i shows key currentStart + i. Rows past the end of the data are hidden.
            for (int i = 0; i < itemList.Count; ++i) {
                int dataIndex = currentStart + i;
                if (dataList.ContainsKey(dataIndex)) {
                    itemList[i].gameObject.SetActive(true);
                    itemList[i].SetData(dataList[dataIndex]);
                } else {
                    itemList[i].gameObject.SetActive(false);
                }
            }

        }
        // The spacer covers every row above the first pooled one; for example, currentStart 3
        // gives 222.
        layoutElement.preferredHeight = currentStart * itemHeight;
        UpdateItemPositionManual();
    }

    void LateUpdate() {
        // The first visible row comes from the scroll offset: y = 150 gives 150 / 74 = 2.03,
        // truncated to 2. Negative offsets clamp to 0.
        currentIndex = Mathf.Max(0, (int)(Mathf.CeilToInt(itemRoot.localPosition.y) / itemHeight));

        // Check for index change
        if (currentIndex < currentStart) {
            if (dataList.ContainsKey(currentIndex))
                UpdateData(0, false);
        }

        // With 8 rows this fires once currentIndex passes currentStart, and only when data exists
        // for the row 7 below the top.
        if (currentIndex + 7 >= currentStart + itemCount) {
            if (dataList.ContainsKey(currentIndex + 7)) {
                UpdateData(0, false);
            }
        }

        if (countryFilter != "friends") {
            // Paging is skipped for friends. When the row 50 ahead is missing, the next 100 ranks
            // are requested; otherwise, when the row 50 behind is missing, the previous 100 are.
            // maxReached is set first so that no second request goes out before the response sets
            // it again.
            if (!maxReached && !dataList.ContainsKey(currentIndex + 50)) {
                maxReached = true;

                startRank += 100;
                UpdateLeaderboards();
            } else if (!maxReached && !dataList.ContainsKey(Mathf.Max(0, currentIndex - 50))) {
                maxReached = true;

                startRank -= 100;
                UpdateLeaderboards();
            }
        }
    }

    public override void OnBackButton() {
        MenuStateController.Instance.OpenMenu(MenuState.TIME_TRIAL);
    }

    public void OnTrackButton() {
        MenuStateController.Instance.OpenMenu(MenuState.TRACK_SELECT);
    }

    /// <summary>
    /// filter is the dropdown key as listed in Awake, stored in cloud prefs, where countryFilter
    /// reads it back.
    /// </summary>
    public void OnFilter(string filter) {
        CloudPlayerPrefs.Instance.SetString("timeTrialFilter", filter);
        RefreshLeaderboard(1, 100);
    }

    /// <summary>
    /// Bumping requestId makes any response still in flight be dropped. Rows are hidden and data is
    /// cleared so nothing from the old board remains, and updateOnRequest makes the next response
    /// rebind all rows.
    /// </summary>
    private void RefreshLeaderboard(int startRank, int count) {
        this.startRank = startRank;
        this.rankCount = count;
        requestId++;
        maxReached = true;
        loadingIcon.SetActive(true);
        for (int i = 0; i < itemList.Count; ++i)
            itemList[i].gameObject.SetActive(false);
        dataList.Clear();
        updateOnRequest = true;
        UpdateLeaderboards();
    }

    /// <summary>
    /// Tab 0 shows only the selected car and tab 1 shows all cars. The first two children of topBar
    /// are the tab labels, and the list scrolls back to the top before reloading.
    /// </summary>
    public void SelectTab(int index) {
        onlyMyCar = index == 0;
        for (int i = 0; i < 2; ++i) {
            bool selected = (index == i);
            ButtonHelper helper = topBar.GetChild(i).GetComponent<ButtonHelper>();
            TMPro.TextMeshProUGUI text = topBar.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>();
            text.color = (selected) ? Color.white : Color.gray;
            helper.UpdateColors();
        }
        itemRoot.localPosition = Vector3.zero;
        RefreshLeaderboard(1, 100);
    }
}
