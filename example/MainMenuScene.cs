using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static Prefab;

/// <summary>
/// What the `mainmenuNew` scene holds, made as the engine loads it: the skin atlas the car previews draw with, the
/// profanity filter with the word list shipped in Resources, and MenuStateController with every screen it references,
/// each with its own controller and its references wired as its prefab holds them (the header on the top bar, the
/// rewards and chest screens). Screens start hidden until MenuStateController opens one.
/// </summary>
public static class MainMenuScene
{
    static readonly string[] NotMenus = { "loading", "topBar", "topBarWindow", "bottomBar", "BG", "garageRender" };

    public static MenuStateController Build()
    {
        Part<SkinAtlasRenderer>(null, a => {
            a.gameObject.AddComponent<Camera>();
            a.combinedMaterial = new Material(Shader.Find("Unlit/Texture"));
            a.combinedMaterialInGame = new Material(Shader.Find("Unlit/Texture"));
            a.ghostMaterial = new Material(Shader.Find("Ghost"));
        }).gameObject.SetActive(true);
        Part<ProfanityFilter>(null, f => f.source.Add(Resources.Load<TextAsset>("BannedWords"))).gameObject.SetActive(true);
        var menu = Part<MenuStateController>(null, Screens, 3);
        foreach (var field in typeof(MenuStateController).GetFields().Where(f => f.FieldType == typeof(GameObject) && !NotMenus.Contains(f.Name)))
        {
            var go = (GameObject)field.GetValue(menu);
            var screen = go.GetComponent<BaseMenuController>();
            screen.menuTitle = screen.menuTitle ?? "";  // a serialized string is never null
            go.transform.SetParent(menu.transform, false);
            go.SetActive(false);
        }
        Text(menu.topBarWindow.transform);
        menu.topBar.AddComponent<MenuHeaderController>();
        menu.gameObject.SetActive(true);
        return menu;
    }

    static void Screens(MenuStateController m)
    {
        m.mainMenu = Part<MainMenuController>(m.transform).gameObject;
        m.singleMenu = Part<SingleplayerMenuController>(m.transform).gameObject;
        m.singleRace = Part<SingleRaceMenuController>(m.transform).gameObject;
        m.singleRaceOptions = Part<SingleRaceOptionsController>(m.transform).gameObject;
        m.timeTrial = Part<TimeTrialMenuController>(m.transform).gameObject;
        m.chestUpgradeView = Part<ChestUpgradeMenuController>(m.transform).gameObject;
        m.empty = Part<EmptyMenuController>(m.transform).gameObject;
        Garage(m);
        m.rewardsController = Rewards(m.transform);
        m.messageView = Part<MessageMenuController>(m.transform, v => v.messageItemPrefab = Asset<MessageItemController>()).gameObject;
        m.shop = Part<ShopMenuController>(m.transform, shop => {
            foreach (string item in new[] { "coinConversion:SOFT", "keyConversion:KEY", "keyConversionTimed:KEY", "diamonds1:REAL", "bundlepack1:REAL" })
                Button<ButtonHelper>(shop.transform, b => {
                    var helper = Wire(b.gameObject.AddComponent<InappItemHelper>());
                    helper.itemId = item.Split(':')[0];
                    helper.isRealMoney = item.EndsWith("REAL");
                    helper.receiveCurrency = helper.isRealMoney ? CurrencyManager.CurrencyType.HARD
                        : (CurrencyManager.CurrencyType)Enum.Parse(typeof(CurrencyManager.CurrencyType), item.Split(':')[1]);
                });
        }).gameObject;
        Races(m);
        Profile(m);
        Clans(m);
        Online(m);
    }

    /// <summary>The garage with its car selector and part unlock panel, the upgrades and the paint shop.</summary>
    static void Garage(MenuStateController m)
    {
        m.garage = Part<GarageController>(m.transform, g => {
            var unlock = Part<CarUnlockMenuController>(g.transform, u => {
                u.garage = g;
                foreach (CarManager.CarPart part in Enum.GetValues(typeof(CarManager.CarPart)))
                    u.partButtons.Add(Button<UnlockButtonHelper>(u.transform, b => {
                        b.partType = part;
                        b.currencyType = CurrencyManager.CurrencyType.HARD;
                        b.priceTag = new GameObject("Price");
                        Text(b.priceTag.transform);
                    }));
            });
            g.unlockRoot = unlock.gameObject;
            g.carSelector = Part<CarSelectorSwap>(g.transform, s => s.carUnlock = unlock);
        }).gameObject;
        var selector = m.garage.GetComponent<GarageController>().carSelector;
        m.upgrade = Part<UpgradeMenuController>(m.transform, u => {
            u.carSelector = selector;
            foreach (CarUpgradeManager.UpgradeType type in Enum.GetValues(typeof(CarUpgradeManager.UpgradeType)))
                u.upgradeItems.Add(Part<UpgradeItemController>(u.transform, i => {
                    i.upgradeType = type;
                    i.normalButton = Button<ButtonHelper>(i.transform).gameObject;
                    i.priceController = Part<PriceController>(i.transform, price => Text(price.transform));
                }));
        }).gameObject;
        m.paint = Part<CarPaintController>(m.transform, paint => {
            paint.carSelector = selector;
            paint.PaintItemPrefab = Button<ButtonHelper>(null, b => Wire(b.gameObject.AddComponent<SkinItemController>())).gameObject;
            paint.selectionButton = Button<ButtonHelper>(paint.transform, b => Wire(b.gameObject.AddComponent<SelectionButton>())).GetComponent<SelectionButton>();
        }).gameObject;
    }

    /// <summary>The after-race rewards: the chest screen (chest models, unlock panel, item display) and the level and league panels.</summary>
    static RaceRewardsController Rewards(Transform parent)
    {
        var rewards = Part<RaceRewardsController>(parent, r => {
            r.chestController = Part<ChestOpenController>(r.transform, c => {
                c.trophyRender = Part<Button>(c.transform).gameObject;
                c.trophyRender.AddComponent<CanvasGroup>();
                c.upgradeRoot = Panel<ChestUnlockController>(c.transform).gameObject;
                c.chestController = Part<ChestController>(c.transform, chests => {
                    foreach (ChestType type in Enum.GetValues(typeof(ChestType)))
                        chests.chests.Add(new ChestController.Reward { type = type, root = Part<Animator>(chests.transform).gameObject, openAnimationClip = "Open" });
                });
                c.itemDisplay = Part<ChestItemDisplayController>(c.transform, d => d.partRoot = Part<CarPreviewController>(d.transform, p => {
                    p.gameObject.AddComponent<Camera>(); // a 3D car preview, rendered by its own camera
                    p.gameObject.AddComponent<RawImage>();
                    p.gameObject.AddComponent<RenderImageRaw>();
                }).gameObject);
            });
            var xp = new GameObject("experienceGain", typeof(RectTransform)).AddComponent<ProfileData>(); // the player's XP bar
            xp.gameObject.SetActive(false);
            xp.transform.SetParent(r.transform, false);
            xp.XpAdd = Text(xp.transform);
            xp.XpBar = new GameObject("XpBar", typeof(RectTransform)).AddComponent<Image>();
            xp.XpBar.transform.SetParent(xp.transform, false);
            r.experienceGain = xp.gameObject;
            r.levelRoot = Panel<CanvasGroup>(r.transform).gameObject;
            r.leagueRoot = Panel<CanvasGroup>(r.transform).gameObject;
            r.leagueProgressRoot = Part<LeagueProgressController>(r.transform).gameObject;
            r.leagueProgressRoot.AddComponent<CanvasGroup>();
            r.leagueProgressRoot.SetActive(false);
        });
        rewards.chestController.gameObject.SetActive(false);
        return rewards;
    }

    /// <summary>A panel that fades in and out (ContentAnimation over a CanvasGroup).</summary>
    static T Panel<T>(Transform parent) where T : Component
    {
        var panel = Part<T>(parent, p => { if (!(p is CanvasGroup)) p.gameObject.AddComponent<CanvasGroup>(); p.gameObject.AddComponent<ContentAnimation>(); });
        panel.gameObject.SetActive(false);
        return panel;
    }

    /// <summary>Track select, the career list and a track's page with its crown times, the daily challenge, the leaderboard.</summary>
    static void Races(MenuStateController m)
    {
        m.trackSelect = Part<TrackSelectController>(m.transform, t => {
            t.TrackSelectorPrefab = Asset<LevelButton>();
            t.Selectors = new GameObject("Selectors", typeof(RectTransform)).transform;
            t.Selectors.SetParent(t.transform, false);
        }).gameObject;
        m.careerMenu = Part<CareerMenuController>(m.transform, c => c.levelPrefab = Asset<CareerButton>()).gameObject;
        m.careerPage = Part<CareerPageMenuController>(m.transform, p => {
            for (int i = 0; i < 3; i++) p.ghostTimes.Add(new GameObject("Crown" + i).AddComponent<TMPro.TextMeshProUGUI>());
        }).gameObject;
        m.dailyChallenge = Part<DailyChallengeMenuController>(m.transform).gameObject;
        m.leaderboards = Part<LeaderboardController>(m.transform, b => {
            b.itemPrefab = Asset<LeaderboardItem>();
            b.dropDownFilter = Part<MyDropDown>(b.transform, d => d.dropDownItemPrefab = Asset<DropDownMenuItem>());
            b.topBar = Tabs(b.transform, 2, Look);
        }).gameObject;
    }

    /// <summary>The profile with its stats and rename, the account list, the options.</summary>
    static void Profile(MenuStateController m)
    {
        var icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        m.clanIcons.AddRange(new[] { icon, icon, icon });
        m.clanBGColors.AddRange(new[] { Color.red, Color.blue });
        m.profile = Part<ProfileData>(m.transform, d => {
            d.showLocalPlayerOnly = false;
            d.statsItem = new GameObject("Stat");
            for (int i = 0; i < 2; i++) Text(d.statsItem.transform);
            Wire(d.gameObject.AddComponent<ProfileMenuController>());
        }).gameObject;
        m.accountSelect = Part<AccountSelectMenu>(m.transform, a => a.itemPrefab = Asset<AccountMenuItem>()).gameObject;
        m.options = Part<OptionsController>(m.transform, o => {
            o.languageSelect = Part<SelectionButtonController>(o.transform, s => { s.settingsKey = "language"; s.buttonPrefab = Button(); });
            o.generalRoot = Part<SelectionButtonController>(o.transform, s => { s.settingsKey = "pushNotifications"; s.buttonPrefab = Button(); }).gameObject;
            o.soundSlider = Part<SliderSelectionController>(o.transform, s => s.playerPrefsKey = "sound_volume");
            o.musicSlider = Part<SliderSelectionController>(o.transform, s => s.playerPrefsKey = "music_volume");
        }).gameObject;
    }

    /// <summary>The clan screens (browse, my clan's lobby, a clan's profile, the requests) and top players.</summary>
    static void Clans(MenuStateController m)
    {
        m.clanMenu = Part<ClanMenuController>(m.transform, c => {
            c.priceController = Part<PriceController>(c.transform, p => Text(p.transform));
            c.clanBrowseContent = Part<ClanBrowseController>(c.transform, b =>
                b.scroll = Part<CustomScroll>(b.transform, s => s.ScrollItemPrefab = Asset<ClanBrowseItem>())).gameObject;
            c.myClanContent = Part<ClanLobbyController>(c.transform).gameObject;
        }).gameObject;
        m.clanProfileMenu = Part<ClanProfileMenuController>(m.transform, c => c.clanMemberItemPrefab = Asset<ClanMemberItemController>()).gameObject;
        m.clanRequests = Part<RequestMenuController>(m.transform, r => r.requestItemPrefab = Asset<RequestItemController>()).gameObject;
        m.topPlayers = Part<TopPlayersController>(m.transform, t => {
            t.itemPrefab = Asset<TopPlayerItem>();
            t.filterDropDown = Part<MyDropDown>(t.transform, d => d.dropDownItemPrefab = Asset<DropDownMenuItem>());
            t.topBar = Tabs(t.transform, 3, Look);
        }).gameObject;
    }

    /// <summary>
    /// The multiplayer screen (its league header), matchmaking (its player slots), the custom race screens (the room list,
    /// the room settings with their sliders and password, the lobby with its player rows and chat) and the league list.
    /// The screens' own references are wired one level deep; the multiplayer screen holds only its league header.
    /// </summary>
    static void Online(MenuStateController m)
    {
        m.multiMenu = Part<MultiplayerMenuController>(m.transform, v => v.leagueItems.Add(Part<LeagueHeaderController>(v.transform, h => { h.manualUpdate = true; h.showTimer = true; })), -1).gameObject;
        m.matchmaking = Part<MatchMakingController>(m.transform, v => v.itemPrefab = Asset<MatchMakingItem>(), 0).gameObject;
        m.joinCreate = Part<RoomMenuController>(m.transform, r => {
            r.roomPrefab = Asset<RoomItemHelper>(i => i.gameObject.AddComponent<Button>());
            r.dropDownFilter = Part<MyDropDown>(r.transform, d => d.dropDownItemPrefab = Asset<DropDownMenuItem>());
            r.topBar = Tabs(r.transform, 2, h => h.normalState = ScriptableObject.CreateInstance<ButtonState>());
        }, 0).gameObject;
        m.createRoom = Part<RoomCreateController>(m.transform, c => {
            foreach (string key in new[] { "customRaceLapCount", "customRaceMaxPlayers" })
                Part<SliderSelectionController>(c.transform, s => {
                    s.playerPrefsKey = key;
                    s.slider = s.gameObject.AddComponent<Slider>();
                    s.slider.minValue = key == "customRaceLapCount" ? 1 : 2;
                    s.slider.maxValue = key == "customRaceLapCount" ? 5 : 8;
                    s.slider.onValueChanged.AddListener(v => s.OnValueUpdate());
                });
            Part<RoomPasswordController>(c.transform);
        }, 0).gameObject;
        m.customRaceLobby = Part<CustomRaceController>(m.transform, l => {
            for (int i = 0; i < 8; i++)
            {
                var row = Part<CustomRacePlayerItem>(l.transform);
                row.gameObject.AddComponent<Image>();
                l.items.Add(row);
            }
            l.customSettingsButton = Part<CustomRaceSettingsButton>(l.transform);
            l.chatController = Part<MenuChatController>(l.transform);
            l.chatController.chatText.transform.SetParent(l.chatController.contentRoot, false);
        }, 0).gameObject;
        m.leagueView = Part<LeagueViewController>(m.transform, v => v.leagueListPrefab = Asset<LeagueHeaderController>(h => { h.manualUpdate = true; h.showTimer = true; }), 0).gameObject;
    }

    /// <summary>A screen's tab bar: labelled tab buttons with their look.</summary>
    static Transform Tabs(Transform parent, int count, Action<ButtonHelper> look)
    {
        var bar = new GameObject("Tabs", typeof(RectTransform)).transform;
        bar.SetParent(parent, false);
        for (int i = 0; i < count; i++)
            Part<ButtonHelper>(bar, h => {
                look(h);
                h.gameObject.AddComponent<Button>();
                h.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            });
        return bar;
    }

    /// <summary>A tab's look: one state for pressed, inactive and normal.</summary>
    static void Look(ButtonHelper tab) { tab.normalState = tab.pressedState = tab.inactiveState = ScriptableObject.CreateInstance<ButtonState>(); }

    /// <summary>A labelled button prefab with the helper's colour states.</summary>
    static GameObject Button()
    {
        return Button<ButtonHelper>(null, h => h.rootTransform = (RectTransform)h.transform).gameObject;
    }
}
