/*
 * Builds and animates the race results table, with ResultsItem holding the UI references for one
 * row. ResultsScreen keeps one row per ResultsHelper.Item and rebuilds content whenever a metadata
 * change marks it dirty. Show clears old rows via Init and slides the panel and buttons in. After
 * that, Update refreshes the continue button and the rows; in a daily challenge it instead presses
 * continue once. Ghost entries from global settings join the table only when the local player's
 * Placement is 0 and their time is close to the ghost's.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using VallaNex;

public class ResultsItem : MonoBehaviour
{
    public TMPro.TextMeshProUGUI Placement;
    public Text Username;
    public GameObject rankRoot;
    public TMPro.TextMeshProUGUI Rank;
    public TMPro.TextMeshProUGUI RankAdd;
    public TMPro.TextMeshProUGUI Time;
    public Image Icon;
    public Image starIcon;

    public GameObject hightLight;

    public List<Graphic> bg = new List<Graphic>();
}

public class ResultsScreen : MonoBehaviour
{
    public Color OddBackground = new Color(0, 0, 0, 0.2f);
    public Color EvenBackground = new Color(0, 0, 0, 0.5f);

    public Color positiveColor = Color.green;
    public Color negativeColor = Color.red;

    public GameObject ResultsItemPrefab = null;
    public GameObject ResultsItemTimePrefab = null;
    public Transform Root = null;

    public GameObject normalHeader;
    public GameObject starHeader;

    public Button ContinueButton = null;

    public GameObject restartButton;

    public GameObject adContainer;

    public Transform buttonRoot;

    /// <summary>
    /// Maps each result entry to its row so that repeated UpdateContent calls reuse rows; Init
    /// destroys the rows and empties this map.
    /// </summary>
    Dictionary<ResultsHelper.Item, ResultsItem> items = new Dictionary<ResultsHelper.Item, ResultsItem>();

    TMPro.TextMeshProUGUI continueText;

    void Awake()
    {
        continueText = ContinueButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();

        MyPlayer.OnMetadataChanged += OnMetadataChanged;
    }

    void OnDestroy()
    {
        MyPlayer.OnMetadataChanged -= OnMetadataChanged;
    }

    /// <summary>
    /// Cleared on the first daily-challenge frame, so OnContinueButton is called once for this
    /// component's lifetime.
    /// </summary>
    bool dailyAutoContinuePending = true;

    /// <summary>
    /// Starts true so the first non-daily Update fills the table; set again on every metadata
    /// change.
    /// </summary>
    bool resultsDirty = true;

    void Update()
    {
        // In a daily challenge, the first frame skips the table and continues at once; later
        // frames take the else branch.
        if (DailyChallengeHelper.Instance.IsDailyChallenge && dailyAutoContinuePending)
        {
            dailyAutoContinuePending = false;
            UI.Instance.OnContinueButton();
        }
        else
        {
            if (RankSystem.Instance.IsRankedGame)
            {
                // Ranked games keep continue disabled, with a loading label, until the rank result
                // has arrived.
                ContinueButton.interactable = RankSystem.Instance.RankReceived;
                continueText.text = RankSystem.Instance.RankReceived ? I2.Loc.ScriptLocalization.Get("CONTINUE") : I2.Loc.ScriptLocalization.Get("LOADING");
            }
            else
            {
                ContinueButton.interactable = true;
                continueText.text = I2.Loc.ScriptLocalization.Get("CONTINUE");
            }

            if (resultsDirty)
            {
                UpdateContent();
            }
        }
    }

    public void OnMetadataChanged(MyPlayer player, string key)
    {
        resultsDirty = true;
    }

    private List<ResultsHelper.Item> ghostItems = new List<ResultsHelper.Item>();


    private bool initGhosts;

    /// <summary>
    /// Builds ghost rows only once. With a Ghosts array, each entry becomes a bot with ID 100 plus
    /// its index and the crown label. Otherwise a single Ghost gets ID 100 and its player's name.
    /// Ghosts wins when both are set.
    /// </summary>
    public void InitGhosts()
    {
        if (!initGhosts)
        {
            var ghost = GameManager.GlobalSettings.Ghost;

            var ghosts = GameManager.GlobalSettings.Ghosts;
            if (ghosts != null)
            {
                for (int i = 0; i < ghosts.Length; i++)
                {
                    var ghostResult = new ResultsHelper.Item(new MyPlayer(MyPlayer.Type.BOT) { ID = 100 + i, Username = "Crown challenge" });
                    ghostResult.TotalTime = ghosts[i].time;
                    ghostResult.isGhost = true;
                    ghostItems.Add(ghostResult);
                }
            }
            else if (ghost != null)
            {
                var ghostResult = new ResultsHelper.Item(new MyPlayer(MyPlayer.Type.BOT) { ID = 100, Username = I2.Loc.ScriptLocalization.Get("GHOST") + ": " + ghost.player });
                ghostResult.TotalTime = ghost.time;
                ghostResult.isGhost = true;
                ghostItems.Add(ghostResult);
            }

            initGhosts = true;
        }
    }

    void UpdateContent()
    {
        int currentPlacement = 1;

        resultsDirty = false;
        var items = new List<ResultsHelper.Item>();
        items.AddRange(ResultsHelper.Instance.GetSortedList());

        InitGhosts();

        // For example, a first ghost at 60.0 s is shown for a player at 62.5 s but not at 63.5 s.
        // The merged list is then re-sorted.
        if (ghostItems.Count > 0 && MyPlayer.Me.Placement == 0)
        {
            if (MyPlayer.Me.TotalTime <= ghostItems[0].TotalTime + 3f)
            {
                items.AddRange(ghostItems);
                items.Sort();
            }
        }

        for (int i = 0; i < items.Count; i++)
        {
            var Item = items[i];
            ResultsItem Element = null;

            // Rows are reused from earlier passes, so a rebuild mostly updates text and order.
            if (this.items.ContainsKey(Item))
            {
                Element = this.items[Item];
            }
            else
            {
                if (Item.isGhost)
                {
                    Element = GameObject.Instantiate<GameObject>(ResultsItemTimePrefab).GetComponent<ResultsItem>();
                }
                else
                {
                    Element = GameObject.Instantiate<GameObject>(ResultsItemPrefab).GetComponent<ResultsItem>();
                }

                Element.transform.SetParent(Root, false);
                this.items[Item] = Element;
            }

            Element.hightLight.SetActive(Item.IsMe);
            Element.transform.SetSiblingIndex(i);

            // Only non-ghost rows advance currentPlacement, even when their text is blank. So in
            // the order winner, ghost, DNF, next player, the last row shows 3rd.
            if (Item.TotalTime > 0 && !Item.isGhost)
		{
			Element.Placement.text = currentPlacement + "<size=25>" + Utils.PositionSuffix(currentPlacement) + "</size>";
        }
		else
		{
			Element.Placement.text = string.Empty;
		}
            Element.Username.text = Item.Username;

            if (RankSystem.Instance.IsRankedGame)
            {
                Element.rankRoot.SetActive(true);
                // Negative ranks are shown as 0. A zero delta gets negativeColor, since only
                // positive deltas are coloured positive.
                Element.Rank.text = System.Math.Max(0, Item.Rank).ToString();
                Element.RankAdd.text = Signed(Item.DeltaRank);
                Element.RankAdd.color = Item.DeltaRank > 0 ? positiveColor : negativeColor;
            }
            else
            {
                Element.rankRoot.SetActive(false);
            }

            // A positive time is formatted, a negative time means disconnected and zero means did
            // not finish.
            if (Item.TotalTime > 0)
            {
                Element.Time.text = Utils.HumanTime(Item.TotalTime, true, false);
            }
            else if (Item.TotalTime < 0)
            {
                Element.Time.text = I2.Loc.ScriptLocalization.Get("DISCONNECTED");
            }
            else
            {
                Element.Time.text = "DNF";
            }

            for (int j=0;j< Element.bg.Count; j++)
            {
                // Stripes by list index, so the colours keep alternating after re-sorting.
                Element.bg[j].color = (i % 2) == 0 ? EvenBackground : OddBackground;
            }

            if (Item.Icon != null)
            {
                Element.Icon.sprite = Item.Icon;
            }

            if (!Item.isGhost)
            {
                currentPlacement++;
            }
        }
    }

    /// <summary>
    /// Prefixes a plus sign only for positive numbers: 5 gives "+5", 0 gives "0" and -3 gives "-3".
    /// </summary>
    string Signed(int number)
    {
        if (number > 0)
        {
            return "+" + number;
        }
        return number.ToString();
    }

    public void InitBannerAds()
    {
        // A missing pref reads as 0, which hides the ad container.
        var bannerAdsEnabled = CloudPlayerPrefs.Instance.GetInt("bannerAdsEnabled", 0) > 0;
        adContainer.SetActive(bannerAdsEnabled);
    }

    public void Show()
    {
        gameObject.SetActive(true);

        InitBannerAds();

        // Refresh available ad to show result screen after returning to main menu.
        if (AdManager.Instance.ShouldShowInterstitial())
            AdManager.Instance.RequestNativeInterstitial();

        Init();

        var handler = GetComponent<ActionHandler>();

        // The current local position is saved as the slide target, then the panel is pushed 1300
        // units right and eased back over one second.
        Vector3 pos = transform.localPosition;

        transform.position += Vector3.right * 1300;
        handler.MoveTo(gameObject, pos, 1f, Easing.EasingType.SINE_OUT);


        // Buttons start 200 units lower and ease back after a one-second delay, so they move in
        // once the panel has settled.
        Vector3 pos2 = buttonRoot.GetComponent<RectTransform>().anchoredPosition3D;

        buttonRoot.position -= Vector3.up * 200;
        handler.Delay(1).MoveTo(buttonRoot.gameObject, pos2, 1f, Easing.EasingType.SINE_OUT);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Destroys the rows from any earlier showing and clears the map so the next UpdateContent
    /// creates fresh rows. It then picks the star header for cup tracks and hides restart in
    /// multiplayer.
    /// </summary>
    public void Init()
    {
        var list = new List<GameObject>();
        foreach (var kv in items)
        {
            if (kv.Value != null)
            {
                list.Add(kv.Value.gameObject);
            }
        }

        for (int i = 0; i < list.Count; i++)
        {
            Destroy(list[i]);
        }
        items.Clear();

        if (GameManager.currentCupTrack != null)
        {
            starHeader.SetActive(true);
            normalHeader.SetActive(false);
        }
        else
        {
            starHeader.SetActive(false);
            normalHeader.SetActive(true);
        }

        restartButton.SetActive(!GameManager.GlobalSettings.IsMultiplayer);
    }
}
