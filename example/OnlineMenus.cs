using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What the `mainmenuNew` scene holds for the online jobs, made as the engine would load it: MenuStateController with
/// the multiplayer screen (its league header), matchmaking (its player slots), the custom race screens (the room
/// list, the room settings with their sliders and password, the lobby with its player rows and chat), the league list,
/// a plain screen for every other menu, the after-race rewards and the profanity filter with its word list. Each
/// screen's references are wired as its prefab holds them; screens start hidden until MenuStateController opens one.
/// </summary>
public static class OnlineMenus
{
    /// <summary>The scene loaded on a fresh start (fresh), or made in the scene the game has loaded (the second player).</summary>
    public static MenuStateController Build(string bannedWords = "", bool fresh = false)
    {
        Action<MenuStateController> screens = menu => Screens(menu, bannedWords);
        return fresh ? MainMenuScene.Build(screens) : MainMenuScene.Menu(screens);
    }

    static void Screens(MenuStateController menu, string bannedWords)
    {
        Prefab.Part<ProfanityFilter>(null, f => f.source.Add(new TextAsset(bannedWords))).gameObject.SetActive(true);

        // The screens' own references are wired one level deep; the multiplayer screen holds only its league header.
        menu.multiMenu = Prefab.Part<MultiplayerMenuController>(menu.transform, m => m.leagueItems.Add(Header(m.transform)), -1).gameObject;
        menu.matchmaking = Prefab.Part<MatchMakingController>(menu.transform, m => m.itemPrefab = Prefab.Asset<MatchMakingItem>(), 0).gameObject;
        menu.joinCreate = Prefab.Part<RoomMenuController>(menu.transform, r => {
            r.roomPrefab = Prefab.Asset<RoomItemHelper>(i => i.gameObject.AddComponent<Button>());
            r.dropDownFilter = Prefab.Part<MyDropDown>(r.transform, d => d.dropDownItemPrefab = Prefab.Asset<DropDownMenuItem>());
            r.topBar = new GameObject("Tabs", typeof(RectTransform)).transform;
            r.topBar.SetParent(r.transform, false);
            for (int i = 0; i < 2; i++)
            {
                var tab = Prefab.Part<ButtonHelper>(r.topBar, b => b.normalState = ScriptableObject.CreateInstance<ButtonState>());
                tab.gameObject.AddComponent<Button>();
                tab.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            }
        }, 0).gameObject;
        menu.createRoom = Prefab.Part<RoomCreateController>(menu.transform, c => {
            foreach (string key in new[] { "customRaceLapCount", "customRaceMaxPlayers" })
                Prefab.Part<SliderSelectionController>(c.transform, s => {
                    s.playerPrefsKey = key;
                    s.slider = s.gameObject.AddComponent<Slider>();
                    s.slider.minValue = key == "customRaceLapCount" ? 1 : 2;
                    s.slider.maxValue = key == "customRaceLapCount" ? 5 : 8;
                    s.slider.onValueChanged.AddListener(v => s.OnValueUpdate());
                });
            Prefab.Part<RoomPasswordController>(c.transform);
        }, 0).gameObject;
        menu.customRaceLobby = Prefab.Part<CustomRaceController>(menu.transform, l => {
            for (int i = 0; i < 8; i++)
            {
                var row = Prefab.Part<CustomRacePlayerItem>(l.transform);
                row.gameObject.AddComponent<Image>();
                l.items.Add(row);
            }
            l.customSettingsButton = Prefab.Part<CustomRaceSettingsButton>(l.transform);
            l.chatController = Prefab.Part<MenuChatController>(l.transform);
            l.chatController.chatText.transform.SetParent(l.chatController.contentRoot, false);
        }, 0).gameObject;
        menu.leagueView = Prefab.Part<LeagueViewController>(menu.transform, v => v.leagueListPrefab = Prefab.Asset<LeagueHeaderController>(h => { h.manualUpdate = true; h.showTimer = true; }), 0).gameObject;
        menu.rewardsController = Prefab.Part<RaceRewardsController>(menu.transform, null, -1);
        menu.rewardsController.gameObject.SetActive(false);  // held for the menu to call; it never runs here
    }

    /// <summary>A league header that shows the league it is given (trophy range, progress, season timer, what's new).</summary>
    static LeagueHeaderController Header(Transform parent)
    {
        return Prefab.Part<LeagueHeaderController>(parent, h => { h.manualUpdate = true; h.showTimer = true; });
    }
}
