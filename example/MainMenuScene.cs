using System;
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Prefab;

/// <summary>
/// What the `mainmenuNew` scene holds, made as the engine loads it: the skin atlas the car previews draw with, the
/// profanity filter with the word list shipped in Resources, and MenuStateController with every screen it references,
/// each with its own controller and its references wired as its prefab holds them (the header on the top bar, the
/// rewards and chest screens). Screens start hidden until MenuStateController opens one. Each screen's buttons, tab bars,
/// sliders and inputs are joined to their handlers as the prefabs' inspectors join them.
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
        Bars(menu);
        menu.gameObject.SetActive(true);
        return menu;
    }

    /// <summary>
    /// The header on the top bar with its currency, chest and profile buttons, a back button on it and on the separate
    /// windows' title bar, and the bottom bar's tabs to the main screens (MenuTabController).
    /// </summary>
    static void Bars(MenuStateController m)
    {
        var header = m.topBar.AddComponent<MenuHeaderController>();
        foreach (UnityAction tap in new UnityAction[] { header.OnSoftCurrency, header.OnHardCurrency, header.OnChestUpgrades, header.OnProfile })
            Tap(m.topBar.transform, tap);
        Tap(m.topBar.transform, m.OnBackButtonPressed, "Back");
        Tap(m.topBarWindow.transform, m.OnBackButtonPressed, "Back");
        m.tabController.transform.SetParent(m.bottomBar.transform, false);
        foreach (MenuState state in new[] { MenuState.MAINMENU, MenuState.SINGLE, MenuState.MULTI, MenuState.GARAGE, MenuState.SHOP })
            Tab(m.tabController.transform, state.ToString(), tab => tab.menuState = state);
    }

    /// <summary>A tab of a TabController's bar (a TabButton with its look and label), its Button joined to TabButton.OnClick.</summary>
    static void Tab(Transform bar, string name, Action<TabButton> state)
    {
        Button<ButtonHelper>(bar, b => {
            b.name = name;
            var tab = Wire(b.gameObject.AddComponent<TabButton>());
            state(tab);
            Tap(b.gameObject, tab.OnClick);
        });
    }

    static void Screens(MenuStateController m)
    {
        m.mainMenu = Part<MainMenuController>(m.transform, v => Taps(v, v.OnMultiplayerButton, v.OnCareerButton, v.OnDailyChallengeButton, v.OnOptionsButton, v.OnGarageButton)).gameObject;
        m.singleMenu = Part<SingleplayerMenuController>(m.transform, v => Taps(v, v.OnTimeTrialButton, v.OnSingleRaceButton, v.OnCareerButton)).gameObject;
        m.singleRace = Part<SingleRaceMenuController>(m.transform, v => Taps(v, v.OnGarageButton, v.OnTrackButton, v.OnStartRaceButton, v.OnSettingsButton)).gameObject;
        m.singleRaceOptions = Part<SingleRaceOptionsController>(m.transform, v => {
            Setting(v.transform, "singleRaceLapCount", 1, 5);
            Setting(v.transform, "singleRaceBotCount", 1, 7);
            Setting(v.transform, "singleRaceDifficulty", 0, 1).type = SliderSelectionController.SliderValueType.PERCENT;
        }).gameObject;
        m.timeTrial = Part<TimeTrialMenuController>(m.transform, v => Taps(v, v.OnGarageButton, v.OnTrackButton, v.OnStartRaceButton, v.OnLeaderboardButton)).gameObject;
        m.chestUpgradeView = Part<ChestUpgradeMenuController>(m.transform).gameObject;
        m.empty = Part<EmptyMenuController>(m.transform).gameObject;
        Garage(m);
        m.rewardsController = Rewards(m.transform);
        m.messageView = Part<MessageMenuController>(m.transform, v => v.messageItemPrefab = Asset<MessageItemController>()).gameObject;
        m.shop = Shop(m.transform).gameObject;
        Races(m);
        Profile(m);
        Clans(m);
        Online(m);
    }

    /// <summary>
    /// The shop: its items (each button buys, its info button tells), the free video, and its tab bar (ShopTabController)
    /// over the pages of a ScrollSnap, one page and tab a ShopState.
    /// </summary>
    static ShopMenuController Shop(Transform parent)
    {
        return Part<ShopMenuController>(parent, shop => {
            var pages = Root(shop.transform, "Pages");
            pages.gameObject.AddComponent<ScrollRect>().content = Root(pages, "Content");
            var tabs = Part<ShopTabController>(shop.transform, t => t.testScroll = pages.gameObject.AddComponent<ScrollSnap>());
            foreach (ShopState state in new[] { ShopState.RECOMMENDED, ShopState.COINS, ShopState.DIAMONDS, ShopState.KEYS })
            {
                tabs.tabContent.Add(Root(pages.GetComponent<ScrollRect>().content, state.ToString()).gameObject);
                Tab(tabs.transform, state.ToString(), tab => tab.shopState = state);
            }
            foreach (string item in new[] { "bundlepack1:REAL:0", "coinConversion:SOFT:1", "diamonds1:REAL:2", "keyConversion:KEY:3", "keyConversionTimed:KEY:3" })
                Button<ButtonHelper>(tabs.tabContent[int.Parse(item.Split(':')[2])].transform, b => {
                    var helper = Wire(b.gameObject.AddComponent<InappItemHelper>());
                    helper.itemId = b.name = item.Split(':')[0];
                    helper.isRealMoney = item.Contains("REAL");
                    helper.receiveCurrency = helper.isRealMoney ? CurrencyManager.CurrencyType.HARD
                        : (CurrencyManager.CurrencyType)Enum.Parse(typeof(CurrencyManager.CurrencyType), item.Split(':')[1]);
                    Tap(b.gameObject, helper.TryPurchase);
                    Tap(b.transform, helper.ShowInfoPopup);
                });
            shop.openRoot = Root(tabs.tabContent[2].transform, "openRoot").gameObject;
            Tap(shop.openRoot.transform, shop.OnFreeVideoCompleted); // the ad stand-in shows nothing: the video counts as watched
        });
    }

    /// <summary>The garage with its car selector and part unlock panel, the upgrades and the paint shop.</summary>
    static void Garage(MenuStateController m)
    {
        m.garage = Part<GarageController>(m.transform, g => {
            var unlock = Part<CarUnlockMenuController>(g.transform, u => {
                u.garage = g;
                u.partRoot = Root(u.transform, "partRoot").gameObject; // the part buttons, hidden with it at a level gate
                foreach (CarManager.CarPart part in Enum.GetValues(typeof(CarManager.CarPart)))
                    u.partButtons.Add(Button<UnlockButtonHelper>(u.partRoot.transform, b => {
                        b.partType = part;
                        b.currencyType = CurrencyManager.CurrencyType.HARD;
                        b.priceTag = new GameObject("Price");
                        Text(b.priceTag.transform);
                        UnityEventTools.AddObjectPersistentListener(b.GetComponent<Button>().onClick, u.OnPartButton, b.gameObject);
                    }));
            });
            g.unlockRoot = unlock.gameObject;
            g.carSelector = Part<CarSelectorSwap>(g.transform, s => {
                s.carUnlock = unlock;
                Taps(s, s.OnPreviousButton, s.OnNextButton);
            });
            g.normalRoot = Root(g.transform, "normalRoot").gameObject;
            Taps(g.normalRoot, g.OpenUpgrade, g.OpenPaint);
        }).gameObject;
        var selector = m.garage.GetComponent<GarageController>().carSelector;
        m.upgrade = Part<UpgradeMenuController>(m.transform, u => {
            u.carSelector = selector;
            foreach (CarUpgradeManager.UpgradeType type in Enum.GetValues(typeof(CarUpgradeManager.UpgradeType)))
                u.upgradeItems.Add(Part<UpgradeItemController>(u.transform, i => {
                    i.upgradeType = type;
                    i.normalButton = Button<ButtonHelper>(i.transform).gameObject;
                    UnityEventTools.AddObjectPersistentListener(i.normalButton.GetComponent<Button>().onClick, u.OnBuyUpgrade, i.gameObject);
                    i.priceController = Part<PriceController>(i.transform, price => Text(price.transform));
                }));
        }).gameObject;
        m.paint = Part<CarPaintController>(m.transform, paint => {
            paint.carSelector = selector;
            paint.PaintItemPrefab = Button<ButtonHelper>(null, b => Wire(b.gameObject.AddComponent<SkinItemController>())).gameObject;
            paint.selectionButton = Button<ButtonHelper>(paint.transform, b => Wire(b.gameObject.AddComponent<SelectionButton>())).GetComponent<SelectionButton>();
            Tap(paint.selectionButton.gameObject, paint.OnSelectButton);
        }).gameObject;
    }

    /// <summary>The after-race rewards: the chest screen (chest models, unlock panel, item display) and the level and league panels.</summary>
    static RaceRewardsController Rewards(Transform parent)
    {
        var rewards = Part<RaceRewardsController>(parent, r => {
            r.chestController = Part<ChestOpenController>(r.transform, c => {
                c.trophyRender = Tap(c.transform, c.ShowItemAnimation, "trophyRender").gameObject; // the chest tap
                c.trophyRender.AddComponent<CanvasGroup>();
                c.upgradeRoot = Panel<ChestUnlockController>(c.transform, u => {
                    u.unlockButton = Tap(u.transform, c.OnUpgradeChest).gameObject;
                    u.videoButton = Tap(u.transform, c.OnVideoCompleted).gameObject; // the ad stand-in shows nothing: the video counts as watched
                    u.cancelButton = Tap(u.transform, c.OnCancelChest).gameObject;
                    Tap(u.transform, c.OnSkipUpgrade);
                }).gameObject;
                c.duplicateRoot = Root(c.transform, "duplicateRoot").gameObject;
                Tap(c.duplicateRoot.transform, c.OnConvertButton);
                c.duplicateRoot.SetActive(false); // shown for a duplicate item only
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
            r.levelRoot = Panel<CanvasGroup>(r.transform, p => Tap(p.transform, r.OnClaimLevelBonus)).gameObject;
            r.leagueRoot = Panel<CanvasGroup>(r.transform, p => Tap(p.transform, r.OnClaimLeagueBonus)).gameObject;
            r.leagueProgressRoot = Part<LeagueProgressController>(r.transform).gameObject;
            r.leagueProgressRoot.AddComponent<CanvasGroup>();
            r.leagueProgressRoot.AddComponent<VallaNex.ActionHandler>();
            r.leagueProgressRoot.SetActive(false);
        });
        rewards.chestController.gameObject.SetActive(false);
        return rewards;
    }

    /// <summary>A panel that fades in and out (ContentAnimation over a CanvasGroup), with its buttons.</summary>
    static T Panel<T>(Transform parent, Action<T> buttons) where T : Component
    {
        var panel = Part<T>(parent, p => { if (!(p is CanvasGroup)) p.gameObject.AddComponent<CanvasGroup>(); p.gameObject.AddComponent<ContentAnimation>(); buttons(p); });
        panel.gameObject.SetActive(false);
        return panel;
    }

    /// <summary>Track select, the career list and a track's page with its crown times, the daily challenge, the leaderboard.</summary>
    static void Races(MenuStateController m)
    {
        m.trackSelect = Part<TrackSelectController>(m.transform, t => {
            t.TrackSelectorPrefab = Asset<LevelButton>(l => Tap(l.gameObject, l.Click));
            t.Selectors = Root(t.transform, "Selectors");
        }).gameObject;
        m.careerMenu = Part<CareerMenuController>(m.transform, c => {
            c.levelPrefab = Button<ButtonHelper>(null, b => { var level = Wire(b.gameObject.AddComponent<CareerButton>()); Tap(b.gameObject, level.OnClick); }).gameObject;
            Taps(c, c.OnMultiplayerButton, c.StartCareer);
        }).gameObject;
        m.careerPage = Part<CareerPageMenuController>(m.transform, p => {
            for (int i = 0; i < 3; i++) p.ghostTimes.Add(new GameObject("Crown" + i).AddComponent<TMPro.TextMeshProUGUI>());
            Taps(p, p.OnRaceButton, p.OnGarageButton);
        }).gameObject;
        m.dailyChallenge = Part<DailyChallengeMenuController>(m.transform, d => Taps(d, d.StartRaceButton)).gameObject;
        m.leaderboards = Part<LeaderboardController>(m.transform, b => {
            b.itemPrefab = Asset<LeaderboardItem>(i => Tap(i.gameObject, i.Click));
            b.dropDownFilter = DropDown(b.transform);
            b.topBar = Tabs(b.transform, 2, Look, b.SelectTab);
            Taps(b, b.OnTrackButton);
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
            var p = Wire(d.gameObject.AddComponent<ProfileMenuController>());
            Taps(p, p.OnFacebookButton, p.OnSocialButton, p.OnMessagesButton);
            Taps(p.normalRoot, p.OnEditButton);
            Taps(p.editRoot, p.OnNameChange); // the new name's confirm button
            Taps(p.kickRoot, p.OnKickButton);
            Taps(p.switchRoot, p.OnSwitchAccount);
        }).gameObject;
        m.accountSelect = Part<AccountSelectMenu>(m.transform, a => a.itemPrefab = Asset<AccountMenuItem>(i => i.UseButton = Tap(i.transform, i.OnUseButton))).gameObject;
        m.options = Part<OptionsController>(m.transform, o => {
            o.topBar = Tabs(o.transform, 4, Look, null);
            UnityAction[] tabs = { o.OnGeneralButton, o.OnGraphicsButton, o.OnAudioButton, o.OnAboutButton };
            for (int i = 0; i < tabs.Length; i++) Tap(o.topBar.GetChild(i).gameObject, tabs[i]);
            o.generalRoot = Root(o.transform, "generalRoot").gameObject;
            o.graphicsRoot = Root(o.transform, "graphicsRoot").gameObject;
            o.audioRoot = Root(o.transform, "audioRoot").gameObject;
            o.aboutRoot = Root(o.transform, "aboutRoot").gameObject;
            foreach (var setting in SettingsManager.Instance.settings.Where(s => s.values.Count > 0))
            {
                bool general = new[] { "language", "pushNotifications", "profilePicture" }.Contains(setting.name);
                var select = Part<SelectionButtonController>((general ? o.generalRoot : o.graphicsRoot).transform, s => { s.name = s.settingsKey = setting.name; s.buttonPrefab = Button(); });
                if (setting.name == "language") o.languageSelect = select;
            }
            o.soundSlider = Setting(o.audioRoot.transform, "sound_volume", 0, 1);
            o.musicSlider = Setting(o.audioRoot.transform, "music_volume", 0, 1);
        }).gameObject;
    }

    /// <summary>The clan screens (browse, my clan's lobby, a clan's profile, the requests) and top players.</summary>
    static void Clans(MenuStateController m)
    {
        m.clanMenu = Part<ClanMenuController>(m.transform, c => {
            c.topBar = Tabs(c.transform, 2, Look, c.OnTabButton); // my clan, browse
            c.priceController = Part<PriceController>(c.transform, p => Text(p.transform));
            c.clanBrowseContent = Part<ClanBrowseController>(c.transform, b => {
                b.scroll = Part<CustomScroll>(b.transform, s => s.ScrollItemPrefab = Asset<ClanBrowseItem>(i => Tap(i.gameObject, i.Click)));
                Taps(b, b.OnSearch);
            }).gameObject;
            c.myClanContent = Part<ClanLobbyController>(c.transform, l => {
                l.profileButton = Tap(l.transform, l.OnProfileButton).gameObject;
                l.requestButton = Tap(l.transform, l.OnRequestsButton).gameObject;
                l.chatController = Chat(l.transform);
            }).gameObject;
            c.notInClanContent = Root(c.transform, "notInClanContent").gameObject;
            Taps(c.notInClanContent, c.OnCreateClan);
        }).gameObject;
        m.clanProfileMenu = Part<ClanProfileMenuController>(m.transform, c => {
            c.clanMemberItemPrefab = Asset<ClanMemberItemController>(i => Tap(i.gameObject, i.OnClick));
            c.joinButton = Tap(c.transform, c.OnRequestToJoin).gameObject;
            c.leaveButton = Tap(c.transform, c.OnLeaveClan).gameObject;
        }).gameObject;
        m.clanRequests = Part<RequestMenuController>(m.transform, r => r.requestItemPrefab = Asset<RequestItemController>(i => {
            i.acceptButton = Tap(i.transform, i.OnAcceptButton).gameObject;
            Tap(i.transform, i.OnRejectButton);
        })).gameObject;
        m.topPlayers = Part<TopPlayersController>(m.transform, t => {
            t.itemPrefab = Asset<TopPlayerItem>(i => Tap(i.gameObject, i.OnClick));
            t.filterDropDown = DropDown(t.transform);
            t.topBar = Tabs(t.transform, 3, Look, t.SelectTab);
        }).gameObject;
    }

    /// <summary>
    /// The multiplayer screen (its league header), matchmaking (its player slots), the custom race screens (the room list,
    /// the room settings with their sliders and password, the lobby with its player rows and chat) and the league list.
    /// The screens' own references are wired one level deep; the multiplayer screen holds only its league header and buttons.
    /// </summary>
    static void Online(MenuStateController m)
    {
        m.multiMenu = Part<MultiplayerMenuController>(m.transform, v => {
            v.leagueItems.Add(Part<LeagueHeaderController>(v.transform, h => { h.manualUpdate = true; h.showTimer = true; }));
            Taps(v, v.OnPreviousLeague, v.OnNextLeague, v.OnFindMatchButton, v.OnProfileButton, v.OnGarageButton, v.OnCustomButton,
                v.OnLeaderboardsButton, v.OnLeagueInfo, v.OnChestUpgradeButton);
        }, -1).gameObject;
        m.matchmaking = Part<MatchMakingController>(m.transform, v => {
            v.itemPrefab = Asset<MatchMakingItem>();
            Tap(v.transform, m.OnBackButtonPressed, "Back"); // the screen has no title bar with a back button
        }, 0).gameObject;
        m.joinCreate = Part<RoomMenuController>(m.transform, r => {
            r.roomPrefab = Asset<RoomItemHelper>(i => Tap(i.gameObject, i.OnJoin));
            r.dropDownFilter = DropDown(r.transform);
            r.topBar = Tabs(r.transform, 2, h => h.normalState = ScriptableObject.CreateInstance<ButtonState>(), null);
            Taps(r, r.OnCreateRoom);
        }, 0).gameObject;
        m.createRoom = Part<RoomCreateController>(m.transform, c => {
            Setting(c.transform, "customRaceLapCount", 1, 5);
            Setting(c.transform, "customRaceMaxPlayers", 2, 8);
            Part<RoomPasswordController>(c.transform, p => {
                p.enableButton = Tap(p.transform, p.OnEnableButton);
                p.disableButton = Tap(p.transform, p.OnDisableButton);
                p.passwordEdit = Part<InputField>(p.transform);
                UnityEventTools.AddVoidPersistentListener(p.passwordEdit.onEndEdit, p.OnEndEdit);
            });
            Taps(c, c.OnTrackButton);
            c.buttonText = Tap(c.transform, c.OnCreateRoom).GetComponentInChildren<TMPro.TextMeshProUGUI>();
        }, 0).gameObject;
        m.customRaceLobby = Part<CustomRaceController>(m.transform, l => {
            for (int i = 0; i < 8; i++)
            {
                var row = Part<CustomRacePlayerItem>(l.transform);
                row.gameObject.AddComponent<Image>();
                Tap(row.gameObject, row.KickPlayer);
                l.items.Add(row);
            }
            l.customSettingsButton = Part<CustomRaceSettingsButton>(l.transform);
            l.chatController = Chat(l.transform);
            l.readyButton = Tap(l.transform, l.OnReadyButton);
            l.settingsButton = Tap(l.transform, l.OnSettingsButton);
            l.garageButton = Tap(l.transform, l.OnGarageButton);
        }, 0).gameObject;
        m.leagueView = Part<LeagueViewController>(m.transform, v => v.leagueListPrefab = Asset<LeagueHeaderController>(h => { h.manualUpdate = true; h.showTimer = true; }), 0).gameObject;
    }

    /// <summary>A screen's tab bar: labelled tab buttons with their look, each tab joined to select with its index (if given).</summary>
    static Transform Tabs(Transform parent, int count, Action<ButtonHelper> look, UnityAction<int> select)
    {
        var bar = Root(parent, "Tabs");
        for (int i = 0; i < count; i++)
        {
            int index = i;
            Part<ButtonHelper>(bar, h => {
                look(h);
                h.name = "Tab" + index;
                var tab = Tap(h.gameObject, null);
                if (select != null) UnityEventTools.AddIntPersistentListener(tab.onClick, select, index);
                h.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            });
        }
        return bar;
    }

    /// <summary>Buttons under the screen (or object), one per handler, each named as its handler.</summary>
    static void Taps(Component screen, params UnityAction[] handlers) { Taps(screen.gameObject, handlers); }

    static void Taps(GameObject screen, params UnityAction[] handlers)
    {
        foreach (var handler in handlers) Tap(screen.transform, handler);
    }

    /// <summary>An empty UI object under parent.</summary>
    static RectTransform Root(Transform parent, string name)
    {
        var root = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        root.SetParent(parent, false);
        return root;
    }

    /// <summary>A setting's slider (SliderSelectionController), its value joined to the setting.</summary>
    static SliderSelectionController Setting(Transform parent, string key, float min, float max)
    {
        return Part<SliderSelectionController>(parent, s => {
            s.name = s.playerPrefsKey = key;
            s.slider = s.gameObject.AddComponent<Slider>();
            s.slider.minValue = min;
            s.slider.maxValue = max;
            UnityEventTools.AddVoidPersistentListener(s.slider.onValueChanged, s.OnValueUpdate);
        });
    }

    /// <summary>A drop-down: its button opens the list (hidden until then), each of its items' buttons picks the item.</summary>
    static MyDropDown DropDown(Transform parent)
    {
        return Part<MyDropDown>(parent, d => {
            d.dropDownItemPrefab = Asset<DropDownMenuItem>(i => Tap(i.gameObject, i.OnClick));
            d.dropDownPanel = Root(d.transform, "dropDownPanel").gameObject;
            d.dropDownPanel.SetActive(false);
            Tap(d.gameObject, d.OnClick);
        });
    }

    /// <summary>A chat view with its send button; the message label is pooled in its content.</summary>
    static MenuChatController Chat(Transform parent)
    {
        var chat = Part<MenuChatController>(parent);
        chat.chatText.transform.SetParent(chat.contentRoot, false);
        Taps(chat.inputRoot, chat.OnSendButton);
        return chat;
    }

    /// <summary>A tab's look: one state for pressed, inactive and normal.</summary>
    static void Look(ButtonHelper tab) { tab.normalState = tab.pressedState = tab.inactiveState = ScriptableObject.CreateInstance<ButtonState>(); }

    /// <summary>A labelled button prefab with the helper's colour states.</summary>
    static GameObject Button()
    {
        return Button<ButtonHelper>(null, h => h.rootTransform = (RectTransform)h.transform).gameObject;
    }
}
