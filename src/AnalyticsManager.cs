/*
 * Turns gameplay, shop, backend and menu events into analytics reports. Awake registers the first
 * instance as Instance and subscribes its handlers to static events on other classes. Most
 * handlers then send a design or business event to GameAnalytics and to the Analytics wrapper,
 * often with a JsonObject of race, car or price details. Onboarding milestones go through
 * SendConditionalEvent, which stores a flag per event ID in CloudPlayerPrefs so each is reported
 * once. Update samples the multiplayer ping every five seconds into a list that OnRaceStart clears
 * and OnRaceEnd averages, and several handlers also tag crash reports through Crasheye.
 */
using UnityEngine;
using GameAnalyticsSDK;
using VallaNex;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.Purchasing;
using SimpleJson;

public class AnalyticsManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; any later instance leaves it alone and subscribes
    /// nothing.
    /// </summary>
    public static AnalyticsManager Instance;

    /// <summary>
    /// Seconds since the last ping sample; Update resets it to zero when it takes a sample, and
    /// race start does not reset it.
    /// </summary>
    private float pingTimer = 0f;
    /// <summary>
    /// Ping samples taken every five seconds while in a room; cleared at race start and averaged at
    /// race end.
    /// </summary>
    List<int> pings = new List<int>();

    /// <summary>
    /// A step counts as done when its stored int is above zero; unset keys read as 0, so every step
    /// starts undone.
    /// </summary>
    bool IsStepDone(string stepName)
    {
        return CloudPlayerPrefs.Instance.GetInt(stepName, 0) > 0;
    }

    void SetStepDone(string stepName)
    {
        CloudPlayerPrefs.Instance.SetInt(stepName, 1);
    }

    /// <summary>
    /// Persisted flag gating the one-time FirstUpgrade event, stored as 1 or 0 under its own key
    /// apart from the step flags.
    /// </summary>
    bool CarUpgraded
    {
        get { return CloudPlayerPrefs.Instance.GetInt("firstCarUpgraded", 0) > 0; }
        set { CloudPlayerPrefs.Instance.SetInt("firstCarUpgraded", value ? 1 : 0); }
    }

    /// <summary>
    /// Same pattern as CarUpgraded, gating the one-time FirstSkin event.
    /// </summary>
    bool CarPainted
    {
        get
        {
            return CloudPlayerPrefs.Instance.GetInt("firstCarPainted", 0) > 0;
        }
        set { CloudPlayerPrefs.Instance.SetInt("firstCarPainted", value ? 1 : 0); }
    }

    /// <summary>
    /// The flag is written before sending, and the event ID itself is the CloudPlayerPrefs key, so
    /// each ID is sent at most once while that stored value lasts; a repeat call with the same ID
    /// does nothing.
    /// </summary>
    public void SendConditionalEvent(string eventID)
    {
        if (!IsStepDone(eventID))
        {
            SetStepDone(eventID);
            GameAnalytics.NewDesignEvent(eventID);
            Analytics.Instance.Event(Analytics.EventType.DESIGN, eventID);
        }
    }

    /// <summary>
    /// Unlike SendConditionalEvent, this sends on every call and records nothing.
    /// </summary>
    public void SendEvent(string eventID)
    {
        GameAnalytics.NewDesignEvent(eventID);
        Analytics.Instance.Event(Analytics.EventType.DESIGN, eventID);
    }

    /// <summary>
    /// Only the first instance subscribes. The direct OnLevelWasLoaded call tags crash reports with
    /// the scene that is active when this component wakes.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;

            SplashMenuController.OnPlayButtonPressed += OnPlayButton;
            Race.OnRaceEnd += OnRaceEnd;
            Race.OnRaceStart += OnRaceStart;
            ProfileHelper.OnProfileChanged += OnProfileUpdate;
            RankSystem.OnRankUpdate += OnRankReceived;
            CarUpgradeManager.OnCarUpgraded += OnCarUpgrade;
            CarUnlockMenuController.OnPartPurchased += OnPartPurchased;
            CarManager.OnCarUnlocked += OnCarUnlock;
            InappHelper.OnPurchase += OnPurchase;
            Backend.OnLogin += OnBackendLogin;
            Backend.OnMatchmakingRequest += OnMatchmakingRequest;
            MenuStateController.OnOpenMenu += OnOpenMenu;
            AsyncSceneManager.OnSceneLoadFinished += OnAsyncLoadFinished;
            CarPaintController.OnSkinPurchased += OnPaintPurchased;
            InappItemHelper.OnCoinConversion += OnCoinConversion;

            OnLevelWasLoaded(SceneManager.GetActiveScene().buildIndex);
        }
    }

    /// <summary>
    /// Removes every handler Awake added; removing a delegate that was never added leaves a C#
    /// event unchanged.
    /// </summary>
    void OnDestroy()
    {
        SplashMenuController.OnPlayButtonPressed -= OnPlayButton;
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnRaceStart -= OnRaceStart;
        ProfileHelper.OnProfileChanged -= OnProfileUpdate;
        RankSystem.OnRankUpdate -= OnRankReceived;
        CarUpgradeManager.OnCarUpgraded -= OnCarUpgrade;
        CarManager.OnCarUnlocked -= OnCarUnlock;
        InappHelper.OnPurchase -= OnPurchase;
        Backend.OnLogin -= OnBackendLogin;
        Backend.OnMatchmakingRequest -= OnMatchmakingRequest;
        MenuStateController.OnOpenMenu -= OnOpenMenu;
        AsyncSceneManager.OnSceneLoadFinished -= OnAsyncLoadFinished;
        CarPaintController.OnSkinPurchased -= OnPaintPurchased;
        CarUnlockMenuController.OnPartPurchased -= OnPartPurchased;
        InappItemHelper.OnCoinConversion -= OnCoinConversion;
    }

    /// <summary>
    /// Rank 0 in the profile root marks a new player, so this onboarding step is recorded only
    /// before any rank is earned.
    /// </summary>
    void OnPlayButton()
    {
        if (Profile.GetProfile().root.GetInt("rank", 0) == 0)
        {
            SendConditionalEvent("OnboardingNew:Step01_PlayButton:Complete");
        }
    }

    void OnRaceStart()
    {
        // Starts a fresh sample set for this race; pingTimer keeps running, so the first sample
        // can arrive sooner than five seconds in.
        pings.Clear();

        var scene = SceneManager.GetActiveScene().name;

        if (scene == "Tutorial_1")
        {
            SendConditionalEvent("OnboardingNew:Step02_Tutorial1:Start");
        }
        else if (scene == "Tutorial_2")
        {
            SendConditionalEvent("OnboardingNew:Step03_Tutorial2:Start");
        }
        else if (scene == "Tutorial_3")
        {
            SendConditionalEvent("OnboardingNew:Step04_Tutorial3:Start");
        }

        // One-based position of the current cup track in the career cup, or -1 when there is no
        // current cup track or it is not in the list. Example: the track at index 2 gives trackId
        // 3, so Step05_Race3 is recorded.
        var trackId = -1;

        if (GameManager.currentCupTrack != null)
        {
            for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
            {
                if (GameManager.currentCupTrack == LevelManager.Instance.careerCup.tracks[i])
                {
                    trackId = i + 1;
                    break;
                }
            }

            if (trackId > 0)
            {
                SendConditionalEvent(string.Format("OnboardingNew:Step05_Race{0}:Start", trackId));
            }
        }

        // CUP_TRACK appends trackId directly, e.g. Progress:CareerRace:Start3, or Start-1 when the
        // track was not found. RACINGLEAGUE records only its onboarding step and no Progress
        // event; race types without a case send nothing here.
        switch (GameManager.Instance.Settings.raceType)
        {
            case GameManager.RaceType.CUP_TRACK:

                GameAnalytics.NewDesignEvent("Progress:CareerRace:Start" + trackId);
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:CareerRace:Start" + trackId);
                break;

            case GameManager.RaceType.DAILYCHALLENGE:

                GameAnalytics.NewDesignEvent("Progress:DailyChallenge:Start");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:DailyChallenge:Start");
                break;

            case GameManager.RaceType.TIMETRIAL:

                GameAnalytics.NewDesignEvent("Progress:TimeTrial:Start");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:TimeTrial:Start");
                break;

            case GameManager.RaceType.SINGLERACE:

                GameAnalytics.NewDesignEvent("Progress:SinglePlayer:Start");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:SinglePlayer:Start");
                break;

            case GameManager.RaceType.CUSTOMRACE:

                GameAnalytics.NewDesignEvent("Progress:CustomRace:Start");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:CustomRace:Start");
                break;

            case GameManager.RaceType.RACINGLEAGUE:

                SendConditionalEvent("OnboardingNew:Step07_OnlineMatch:Start");
                break;
        }
    }

    /// <summary>
    /// Reports race completion. One data object is built up and passed with each event, and later
    /// steps keep adding fields to it, so the Multiplayer:Metadata event also carries the race
    /// fields.
    /// </summary>
    void OnRaceEnd()
    {
        var scene = SceneManager.GetActiveScene().name;

        // Placement is zero-based, so first place (0) becomes 1 here.
        var placement = MyPlayer.Me.Placement + 1;

        if (scene == "Tutorial_1")
        {
            SendConditionalEvent("OnboardingNew:Step02_Tutorial1:Complete");
        }
        else if (scene == "Tutorial_2")
        {
            SendConditionalEvent("OnboardingNew:Step03_Tutorial2:Complete");
        }
        else if (scene == "Tutorial_3")
        {
            SendConditionalEvent("OnboardingNew:Step04_Tutorial3:Complete");
        }

        var data = new JsonObject();

        data["placement"] = placement;

        // Time, track, car and skin are added only when a player car exists; otherwise the events
        // carry placement plus any fields added later.
        if (GameManager.Instance.PlayerCar != null)
        {
            data["time"] = GameManager.Instance.PlayerCar.lapCheck.TotalTime;
            data["track"] = SceneManager.GetActiveScene().name;
            data["car"] = CarManager.Instance.GetSelectedCar().prefabName;
            data["skin"] = CarManager.Instance.GetSelectedCar().GetSelectedSkin().uniqueID;
        }

        if (GameManager.currentCupTrack != null)
        {
            var trackId = -1;

            for (int i = 0; i < LevelManager.Instance.careerCup.tracks.Count; i++)
            {
                if (GameManager.currentCupTrack == LevelManager.Instance.careerCup.tracks[i])
                {
                    trackId = i + 1;
                    break;
                }
            }

            // The track helpers take the zero-based index, hence trackId - 1. The GameAnalytics
            // RaceResult event carries placement as its value, e.g. 2.0 for second place.
            if (trackId > 0)
            {
                data["stars"] = CareerMenuController.GetTrackStars(trackId - 1);
                data["crowns"] = CareerMenuController.GetTrackCrowns(trackId - 1);

                SendConditionalEvent(string.Format("OnboardingNew:Step05_Race{0}:Complete", trackId));
                GameAnalytics.NewDesignEvent(string.Format("OnboardingNew:RaceResult{0}", trackId), (float)placement);

                // Ghost data is attached unless the shared collectOnboardingGhosts setting is 0 or
                // below; it defaults to 1.
                bool collectGhostData = CloudPlayerPrefs.SharedInstance.GetInt("collectOnboardingGhosts", 1) > 0;

                if (GameManager.Instance.PlayerCar != null && collectGhostData)
                {
                    data["ghostData"] = GameManager.Instance.PlayerCar.GetMetadata();
                }

                Analytics.Instance.Event(Analytics.EventType.DESIGN, string.Format("OnboardingNew:RaceResult{0}", trackId), data);
            }
        }

        // CUP_TRACK has no case here because cup results go out as RaceResult above. PlayerCount
        // is added only for single and custom races.
        switch (GameManager.Instance.Settings.raceType)
        {
            case GameManager.RaceType.DAILYCHALLENGE:

                GameAnalytics.NewDesignEvent("Progress:DailyChallenge:Complete");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:DailyChallenge:Complete", data);

                break;

            case GameManager.RaceType.TIMETRIAL:

                GameAnalytics.NewDesignEvent("Progress:TimeTrial:Complete");
                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:TimeTrial:Complete", data);

                break;

            case GameManager.RaceType.SINGLERACE:

                GameAnalytics.NewDesignEvent("Progress:SinglePlayer:Complete");

                data["PlayerCount"] = GameRoom.CurrentRoom.TotalPlayerCount;

                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:SinglePlayer:Complete", data);
                break;

            case GameManager.RaceType.CUSTOMRACE:

                GameAnalytics.NewDesignEvent("Progress:CustomRace:Complete");

                data["PlayerCount"] = GameRoom.CurrentRoom.TotalPlayerCount;

                Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:CustomRace:Complete", data);
                break;
        }

        // pings.Average() throws on an empty list, so the average is left out when a race in a
        // room ends before the first 5 second sample.
        if (MultiplayerHelper.IsInRoom)
        {
            if (pings.Count > 0)
                GameAnalytics.NewDesignEvent("Multiplayer:AveragePing", (float)pings.Average());
            GameAnalytics.NewDesignEvent("Multiplayer:PlayerCount", GameRoom.CurrentRoom.TotalPlayerCount);

            if (pings.Count > 0)
                data["AveragePing"] = (float)pings.Average();
            data["PlayerCount"] = GameRoom.CurrentRoom.TotalPlayerCount;
            // Overwrites any PlayerCount set above and adds the matchmaking search time before the
            // combined Metadata event.
            data["waitTime"] = MatchmakingHelper.Instance.SearchTime;
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Multiplayer:Metadata", data);
        }
    }

    /// <summary>
    /// Any rank update completes the online-match step, and placement 1 also completes the won
    /// step; deltaRank is not read.
    /// </summary>
    void OnRankReceived(int deltaRank)
    {
        int placement = (MyPlayer.Me.Placement + 1);

        SendConditionalEvent("OnboardingNew:Step07_OnlineMatch:Complete");

        if (placement == 1)
        {
            SendConditionalEvent("OnboardingNew:Step08_OnlineMatchWon:Complete");
        }
    }

    /// <summary>
    /// Limits come from the shared leagueLimits list at positions 1, 2 and 3, defaulting to 200,
    /// 500 and 1000. The checks are independent, so rank 600 with the defaults completes Step06 and
    /// Step09 but not Step10; each step still fires only once.
    /// </summary>
    void OnProfileUpdate()
    {
        int bronzeLimit = CloudPlayerPrefs.SharedInstance.GetIntFromList("leagueLimits", 1, 200);
        int silverLimit = CloudPlayerPrefs.SharedInstance.GetIntFromList("leagueLimits", 2, 500);
        int gridLimit = CloudPlayerPrefs.SharedInstance.GetIntFromList("leagueLimits", 3, 1000);

        int rank = Profile.GetProfile().root.GetInt("rank", 0);

        if (rank >= bronzeLimit)
        {
            SendConditionalEvent("OnboardingNew:Step06_BeginnerLeague:Complete");
        }

        if (rank >= silverLimit)
        {
            SendConditionalEvent("OnboardingNew:Step09_BronzeLeague:Complete");
        }

        if (rank >= gridLimit)
        {
            SendConditionalEvent("OnboardingNew:Step10_SilverLeague:Complete");
        }

        // An empty or missing facebook entry leaves the GameAnalytics ID unset.
        string facebookId = Profile.GetProfile().root.GetString("facebook", string.Empty);

        if (!string.IsNullOrEmpty(facebookId))
        {
            GameAnalytics.SetFacebookId(facebookId);
        }
    }

    /// <summary>
    /// Sent only through the Analytics wrapper, as a BUSINESS event with the price paid and the
    /// reward received.
    /// </summary>
    public void OnCoinConversion(int price, int reward)
    {
        var data = new JsonObject();

        data["price"] = price;
        data["reward"] = reward;

        Analytics.Instance.Event(Analytics.EventType.BUSINESS, "Economy:CoinConversion", data);
    }

    /// <summary>
    /// Milestones use the unlocked count after the unlock: 2 reports FirstCar, 3 SecondCar, 4
    /// ThirdCar, and any other count sends nothing.
    /// </summary>
    void OnCarUnlock(string carName)
    {
        int unlockedCarCount = CarManager.Instance.GetUnlockedCarCount();

        if (unlockedCarCount == 2)
        {
            GameAnalytics.NewDesignEvent("Progress:FirstCar:Complete");
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:FirstCar:Complete");
        }
        else if (unlockedCarCount == 3)
        {
            GameAnalytics.NewDesignEvent("Progress:SecondCar:Complete");
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:SecondCar:Complete");
        }
        else if (unlockedCarCount == 4)
        {
            GameAnalytics.NewDesignEvent("Progress:ThirdCar:Complete");
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:ThirdCar:Complete");
        }
    }

    /// <summary>
    /// The first skin purchase sets the stored flag and reports FirstSkin once; every purchase, the
    /// first included, also sends SkinPurchase with the selected car's prefab name.
    /// </summary>
    void OnPaintPurchased(string skinName, int price)
    {
        if (!CarPainted)
        {
            CarPainted = true;
            GameAnalytics.NewDesignEvent("Progress:FirstSkin:Complete");
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:FirstSkin:Complete");
        }

        var data = new JsonObject();

        data["car"] = CarManager.Instance.GetSelectedCar().prefabName;
        data["skin"] = skinName;
        data["price"] = price;

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:SkinPurchase", data);
    }

    /// <summary>
    /// Mirrors OnPaintPurchased: FirstUpgrade once through CarUpgraded, then a CarUpgrade event per
    /// upgrade with the enum name as text.
    /// </summary>
    void OnCarUpgrade(CarUpgradeManager.UpgradeType upgradeType, int price)
    {
        if (!CarUpgraded)
        {
            CarUpgraded = true;
            GameAnalytics.NewDesignEvent("Progress:FirstUpgrade:Complete");
            Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:FirstUpgrade:Complete");
        }

        var data = new JsonObject();

        data["car"] = CarManager.Instance.GetSelectedCar().prefabName;
        data["upgrade"] = upgradeType.ToString();
        data["price"] = price;

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:CarUpgrade", data);
    }

    /// <summary>
    /// Uses the car name passed by the event, not the selected car.
    /// </summary>
    void OnPartPurchased(string car, int price)
    {
        var data = new JsonObject();

        data["car"] = car;
        data["price"] = price;

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "Progress:PartPurchase", data);
    }

    /// <summary>
    /// Only successful purchases are reported. The receipt is JSON whose Payload field is itself a
    /// JSON string holding json and signature, and these two are passed to the GameAnalytics Google
    /// Play business event.
    /// </summary>
    void OnPurchase(Product product, bool success)
    {
        if (success)
        {
            // parse receipt
            try
            {
                var receiptJson = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(product.receipt);
                var payLoad = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(receiptJson.GetString("Payload", string.Empty));

                var json = payLoad.GetString("json", string.Empty);
                var signature = payLoad.GetString("signature", string.Empty);

                // Price goes in minor units: a localizedPrice of 2.49 becomes 249, and the int
                // cast drops any further fraction.
                GameAnalytics.NewBusinessEventGooglePlay(product.metadata.isoCurrencyCode, (int)(product.metadata.localizedPrice * 100), "currency", product.definition.id, "shop", json, signature);
                Analytics.Instance.Event(Analytics.EventType.BUSINESS, "Purchase:" + product.definition.id, payLoad);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Android receipt parse failed");
                Debug.LogError(ex.Message);
            }
        }
    }

    /// <summary>
    /// Samples only while GameManager exists and the player is in a room; otherwise the timer does
    /// not advance. Starting from zero, a 23 second stretch in a room yields four samples.
    /// </summary>
    void Update()
    {
        if (GameManager.Instance != null && MultiplayerHelper.IsInRoom)
        {
            pingTimer += Time.deltaTime;

            if (pingTimer >= 5f)
            {
                pingTimer = 0f;

                pings.Add(MultiplayerHelper.Ping);
            }
        }
    }

    /// <summary>
    /// The event name carries the outcome, e.g. BackendLogin:Failed, along with Backend's last
    /// login response time.
    /// </summary>
    void OnBackendLogin(bool success)
    {
        Crasheye.AddExtraData("backendLogin", "ok");

        var result = success ? "Success" : "Failed";
        var data = new JsonObject();

        data["responseTime"] = Backend.LastLoginResponseTime;

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "BackendLogin:" + result, data);
    }

    /// <summary>
    /// Same naming as OnBackendLogin, with the response time and server passed by the event.
    /// </summary>
    void OnMatchmakingRequest(bool success, int responseTime, string server)
    {
        var result = success ? "Success" : "Failed";
        var data = new JsonObject();

        data["responseTime"] = responseTime;
        data["server"] = server;

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "MatchmakingRequest:" + result, data);
    }

    /// <summary>
    /// These three handlers report connection results as design events with the given cause and
    /// region.
    /// </summary>
    void MyOnFailedToConnectPhoton(string cause, string region)
    {
        var data = new JsonObject();

        data["cause"] = cause;
        data["region"] = region.ToString();

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "PhotonConnection:Failed", data);
    }

    void MyOnPhotonConnectionFail(string cause, string region)
    {
        var data = new JsonObject();

        data["cause"] = cause;
        data["region"] = region.ToString();

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "PhotonDisconnected", data);
    }

    void MyOnConnectedToPhoton(string region)
    {
        var data = new JsonObject();

        data["region"] = region.ToString();

        Analytics.Instance.Event(Analytics.EventType.DESIGN, "PhotonConnection:Success", data);
    }

    /// <summary>
    /// Crash reports get the active scene's name; the level index is not read.
    /// </summary>
    void OnLevelWasLoaded(int level)
    {
        Crasheye.AddExtraData("scene", SceneManager.GetActiveScene().name);
    }

    /// <summary>
    /// Tags crash reports with the name of the menu state most recently opened.
    /// </summary>
    void OnOpenMenu(MenuState menu)
    {
        Crasheye.AddExtraData("menustate", menu.ToString());
    }

    void OnAsyncLoadFinished(string scene)
    {
        Crasheye.AddExtraData("asyncFinished", scene);
    }
}
