using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What the `init` scene holds, made as the engine would load it: GameInitializer with its splash image,
/// and the `Singleton` object with the game's managers and their inspector values.
/// </summary>
public static class InitScene
{
    public static GameObject Build(string backendUrl)
    {
        var singleton = new GameObject("Singleton");
        singleton.SetActive(false);
        // The stores first: the other managers read their settings from them in Awake.
        singleton.AddComponent<CloudPlayerPrefs>();
        SetField(singleton.AddComponent<CloudPlayerPrefs>(), "is_shared", true);
        singleton.AddComponent<Singleton>();
        var backend = singleton.AddComponent<Backend>();
        backend.ServerUrl = backendUrl;
        backend.deviceType = Backend.DeviceType.editor;
        singleton.AddComponent<HttpHelper>();
        singleton.AddComponent<UnityThreadDispatcher>();
        singleton.AddComponent<AsyncSceneManager>();
        singleton.AddComponent<SettingsManager>().settings = Settings();
        singleton.AddComponent<CarUpgradeManager>().settings = new CarUpgradeManager.Settings();
        var carManager = singleton.AddComponent<CarManager>();
        carManager.Cars = Cars();
        foreach (string part in System.Enum.GetNames(typeof(CarManager.CarPart)))
            carManager.partIcons.Add(Resources.Load<Sprite>("PartIcons/" + part)); // art: a blank placeholder
        singleton.AddComponent<ExperienceManager>();
        singleton.AddComponent<CurrencyManager>();
        singleton.AddComponent<LeagueManager>().leagues = Leagues();
        var levels = singleton.AddComponent<LevelManager>();
        levels.levels = Levels();
        levels.careerCup = CareerCup();
        singleton.AddComponent<StartupHelper>();
        singleton.AddComponent<LoginCheck>();
        singleton.AddComponent<StatsHelper>();
        // The store's products: diamonds, and the bundle sold once.
        var inapp = singleton.AddComponent<InappHelper>();
        inapp.inappList.Add(new InappHelper.InappItem { name = "diamonds1", producType = UnityEngine.Purchasing.ProductType.Consumable, googlePlayId = "diamonds1" });
        inapp.inappList.Add(new InappHelper.InappItem { name = "bundlepack1", producType = UnityEngine.Purchasing.ProductType.NonConsumable, googlePlayId = "bundlepack1" });
        singleton.AddComponent<ProfilePictureHelper>();
        singleton.AddComponent<VallaNex.Analytics>().ServerUrl = backendUrl + "/event";
        singleton.AddComponent<AnalyticsManager>();
        // Music and sounds, the online helper (offline races keep their finish times through it), the daily
        // challenge and the achievements.
        singleton.AddComponent<MusicManager>().musicSource = singleton.AddComponent<AudioSource>();
        singleton.AddComponent<SoundManager>().sounds2D = singleton.AddComponent<AudioSource>();
        singleton.GetComponent<SoundManager>().buttonSounds.Add(Resources.Load<AudioClip>("Sounds/Button")); // art: a blank placeholder
        singleton.AddComponent<MultiplayerHelper>();
        // The online parts kept across scenes: league matchmaking, the game-server transport, custom rooms, and the
        // chat client with its controller (a race leaves its chat room when it ends).
        singleton.AddComponent<MatchmakingHelper>();
        singleton.AddComponent<CheetahImplementation>();
        singleton.AddComponent<CustomRaceHelper>();
        singleton.AddComponent<VallaNex.ChatClient>();
        singleton.AddComponent<ChatController>();
        singleton.AddComponent<DailyChallengeHelper>();
        singleton.AddComponent<NewsHelper>();
        singleton.AddComponent<RegionSelector>();
        singleton.AddComponent<RewardManager>().Rewards.Add(new MyReward { name = "raceWon", googlePlayId = "achievement_first_win" });

        // The popups, kept across scenes.
        var popups = new GameObject("Popups");
        popups.SetActive(false);
        popups.AddComponent<RectTransform>();
        popups.AddComponent<Camera>();
        popups.AddComponent<VallaNex.ActionHandler>();
        new GameObject("Canvas").AddComponent<Canvas>().transform.SetParent(popups.transform, false);
        Popup(Prefab.Wire(popups.AddComponent<PopupController>()));
        Prefab.Wire(popups.AddComponent<MenuTutorialController>());

        // The fade between scenes, kept across scenes.
        var fade = new GameObject("SceneTransition");
        fade.SetActive(false);
        fade.AddComponent<Camera>();
        fade.AddComponent<VallaNex.ActionHandler>();
        new GameObject("Canvas").AddComponent<Canvas>().transform.SetParent(fade.transform, false);
        Prefab.Wire(fade.AddComponent<SceneTransitionController>());

        var init = new GameObject("GameInitializer");
        init.SetActive(false);
        var splash = new GameObject("Splash");
        splash.AddComponent<Image>();
        init.AddComponent<GameInitializer>().splash = splash.GetComponent<Image>();

        singleton.SetActive(true);
        popups.SetActive(true);
        fade.SetActive(true);
        init.SetActive(true);
        return singleton;
    }

    /// <summary>The popup's yes and no buttons, its content roots with the helpers (and the time trial's buttons) on them,
    /// hidden until a popup shows one.</summary>
    static void Popup(PopupController popup)
    {
        Prefab.Tap(popup.YesButton.gameObject, popup.OnYesButton);
        Prefab.Tap(popup.NoButton.gameObject, popup.OnNoButton);
        Prefab.Wire(popup.waitServerRoot.AddComponent<WaitForServerPopup>());
        Prefab.Wire(popup.currencyRoot.AddComponent<CurrencyPopupHelper>());
        Prefab.Wire(popup.bundleRoot.AddComponent<BundlePopupHelper>());
        Prefab.Wire(popup.shopRoot.AddComponent<ShopPopupContent>());
        Preview(Prefab.Wire(popup.upgradeRoot.AddComponent<UpgradePopupHelper>()).carPreview);
        Preview(Prefab.Wire(popup.partRoot.AddComponent<UpgradePopupHelper>()).carPreview);
        var paint = Prefab.Wire(popup.paintRoot.AddComponent<PaintPopupHelper>());
        Prefab.Wire(paint.skin);
        Preview(paint.carPreview);
        var timeTrial = Prefab.Wire(popup.timeTrialRoot.AddComponent<TimeTrialPopupHelper>());
        Preview(timeTrial.carPreview);
        Prefab.Tap(timeTrial.transform, timeTrial.OnRaceButton);
        Prefab.Tap(timeTrial.transform, timeTrial.OnWatchButton);
        foreach (var root in new[] { popup.inputRoot, popup.plainTextRoot, popup.upgradeRoot, popup.partRoot, popup.currencyRoot,
            popup.bundleRoot, popup.shopRoot, popup.waitServerRoot, popup.paintRoot, popup.timeTrialRoot })
            root.SetActive(false);
    }

    /// <summary>A car preview renders through its own camera into the popup.</summary>
    static void Preview(CarPreviewController preview)
    {
        preview.gameObject.AddComponent<Camera>();
        preview.gameObject.AddComponent<RawImage>();
        preview.gameObject.AddComponent<RenderImageRaw>();
        Prefab.Wire(preview);
    }

    /// <summary>The backend stand-in on 127.0.0.1, answering, with the shared config published.</summary>
    public static Servers.BackendServer StartBackend(int port = 0, string dataFile = null)
    {
        var backend = new Servers.BackendServer(port, dataFile);
        PublishSharedConfig(backend);
        backend.Start();
        return backend;
    }

    /// <summary>
    /// The shared config that the game's makers publish to the backend (/save/shared): the one the game ships
    /// in Resources, as the backend stores it (LZF-compressed).
    /// </summary>
    public static void PublishSharedConfig(Servers.BackendServer backend)
    {
        if (backend.State.SharedSave == null)
            backend.State.SharedSave = CLZF2.Compress(System.IO.File.ReadAllBytes(System.IO.Path.Combine(EngineLoop.ResourcesPath, "SharedPlayerPrefs.bytes")));
    }

    /// <summary>The car prefabs (name, required level, skins, the first one free) and their garage models.</summary>
    static List<StoredCar> Cars()
    {
        var cars = new List<StoredCar>();
        foreach (var def in new[] { "1.Mini:1:default,red,gold", "2.Datsun:1:default,red,gold", "3.Buggy:3:default,blue" })
        {
            string[] p = def.Split(':');
            var go = Resources.Load<GameObject>("Cars/" + p[0]); // a prefab: no scene holds it
            go.SetActive(false);
            var car = go.AddComponent<StoredCar>();
            car.prefabName = car.carDisplayName = p[0];
            car.CarMesh = new GameObject("Body").transform;
            car.CarMesh.SetParent(go.transform, false);
            car.carSkin = new GameObject(p[0] + " skin"); // the skin prefab the atlas renders
            car.carSkin.SetActive(false);
            car.carSkin.AddComponent<CarBaseSkin>();
            Object.DontDestroyOnLoad(car.carSkin);
            car.requiredLevel = int.Parse(p[1]);
            var model = Resources.Load<GameObject>("Cars_garage/" + p[0] + "_garage"); // the garage's model of the car
            model.SetActive(false);
            var body = new GameObject("Body");
            body.transform.SetParent(model.transform, false);
            model.AddComponent<GarageCar>().carMesh = new GameObject("Mesh").transform;
            model.GetComponent<GarageCar>().carMesh.SetParent(body.transform, false);
            foreach (string id in p[2].Split(','))
            {
                var skin = ScriptableObject.CreateInstance<CarSkinDef>();
                skin.uniqueID = skin.friendlyName = id;
                skin.category = id == "default" ? CarSkinDef.SkinCategory.FREE : id == "gold" ? CarSkinDef.SkinCategory.RARE : CarSkinDef.SkinCategory.COMMON;
                car.Skins.Add(skin);
            }
            cars.Add(car);
        }
        return cars;
    }

    static readonly string[] Tracks = { "Jungle_speedway", "Desert_canyon", "Snow_peak" };

    static List<Level> Levels()
    {
        var list = new List<Level>();
        for (int i = 0; i < Tracks.Length; i++)
            list.Add(new Level { SceneName = Tracks[i], FriendlyName = Tracks[i].Replace('_', ' '), levelID = (i + 1).ToString(), Type = i == 2 ? "Snow" : "Asphalt", Country = "", Length = "" });
        return list;
    }

    /// <summary>The career: each track against bots in the starting cars.</summary>
    static CupDef CareerCup()
    {
        var cup = ScriptableObject.CreateInstance<CupDef>();
        cup.cupName = "Career";
        foreach (string name in Tracks)
        {
            var track = ScriptableObject.CreateInstance<TrackDef>();
            track.trackName = name;
            track.tutorial = cup.tracks.Count == 0 ? TrackDef.TrackTutorial.TURNING : TrackDef.TrackTutorial.NO_TUTORIAL;
            for (int i = 0; i < 3; i++)
                track.opponents.Add(new AIDef { car = i == 0 ? "1.Mini" : "2.Datsun", skin = "default", difficulty = 0.3f + 0.2f * i });
            cup.tracks.Add(track);
        }
        return cup;
    }

    static List<LeagueDef> Leagues()
    {
        var list = new List<LeagueDef>();
        int[] trophies = { 0, 300, 800, 1500 };
        for (int i = 0; i < trophies.Length; i++)
        {
            var league = ScriptableObject.CreateInstance<LeagueDef>();
            league.leagueID = "league" + (i + 1);
            league.leagueName = "LEAGUE_" + (i + 1);
            league.requiredTrophies = trophies[i];
            league.leagueRules = league.whatsNew = ""; // a serialized string is never null
            list.Add(league);
        }
        return list;
    }

    static List<SettingsManager.Setting> Settings()
    {
        var list = new List<SettingsManager.Setting>();
        foreach (var s in new[] {
            "resolution:Native:", "pushNotifications:On:On,Off", "profilePicture:Auto:Auto,Facebook,Social,None",
            "language:en:en,fr", "minimap:On:On,Off", "buttonAlpha:1:", "textureQuality:High:Low,Medium,High",
            "shadows:On:On,Off", "swapButtons:Off:On,Off", "playernames:On:On,Off",
            "singleRaceLapCount:3:", "singleRaceBotCount:3:", "singleRaceDifficulty:0.5:",
            "customRaceLapCount:3:", "customRaceMaxPlayers:4:", "sound_volume:1:", "music_volume:1:" })
        {
            string[] p = s.Split(':');
            var setting = new SettingsManager.Setting { name = p[0], defaultValue = p[1] };
            if (p[2].Length > 0) setting.values.AddRange(p[2].Split(','));
            list.Add(setting);
        }
        return list;
    }

    /// <summary>Sets a private serialized field, as the scene's inspector values are.</summary>
    public static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
