using System.Linq;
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
    public static MenuStateController Build(string bannedWords = "")
    {
        var filter = Inactive<ProfanityFilter>(null);
        filter.source.Add(new TextAsset(bannedWords));
        filter.gameObject.SetActive(true);

        var menu = Inactive<MenuStateController>(null);
        menu.multiMenu = Inactive<MultiplayerMenuController>(menu.transform, m => m.leagueItems.Add(Header(m.transform))).gameObject;
        menu.matchmaking = Screen<MatchMakingController>(menu, m => m.itemPrefab = Prefab<MatchMakingItem>());
        menu.joinCreate = Screen<RoomMenuController>(menu, r => {
            r.roomPrefab = Prefab<RoomItemHelper>(i => i.gameObject.AddComponent<Button>());
            r.dropDownFilter = Wired(Inactive<MyDropDown>(r.transform, d => d.dropDownItemPrefab = Prefab<DropDownMenuItem>()));
            r.dropDownFilter.gameObject.SetActive(true);
            r.topBar = new GameObject("Tabs", typeof(RectTransform)).transform;
            r.topBar.SetParent(r.transform, false);
            for (int i = 0; i < 2; i++)
            {
                var tab = Wired(Inactive<ButtonHelper>(r.topBar, b => b.normalState = ScriptableObject.CreateInstance<ButtonState>()));
                tab.gameObject.AddComponent<Button>();
                tab.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                tab.gameObject.SetActive(true);
            }
        });
        menu.createRoom = Screen<RoomCreateController>(menu, c => {
            foreach (string key in new[] { "customRaceLapCount", "customRaceMaxPlayers" })
            {
                var slider = Inactive<SliderSelectionController>(c.transform, s => s.playerPrefsKey = key);
                slider.slider = slider.gameObject.AddComponent<Slider>();
                slider.slider.minValue = key == "customRaceLapCount" ? 1 : 2;
                slider.slider.maxValue = key == "customRaceLapCount" ? 5 : 8;
                slider.slider.onValueChanged.AddListener(v => slider.OnValueUpdate());
                Wired(slider).gameObject.SetActive(true);
            }
            Wired(Inactive<RoomPasswordController>(c.transform)).gameObject.SetActive(true);
        });
        menu.customRaceLobby = Screen<CustomRaceController>(menu, l => {
            for (int i = 0; i < 8; i++)
            {
                var row = Wired(Inactive<CustomRacePlayerItem>(l.transform));
                row.gameObject.AddComponent<Image>();
                row.gameObject.SetActive(true);
                l.items.Add(row);
            }
            l.customSettingsButton = Wired(Inactive<CustomRaceSettingsButton>(l.transform));
            l.customSettingsButton.gameObject.SetActive(true);
            l.chatController = Wired(Inactive<MenuChatController>(l.transform));
            l.chatController.chatText.transform.SetParent(l.chatController.contentRoot, false);
            l.chatController.gameObject.SetActive(true);
        });
        menu.leagueView = Screen<LeagueViewController>(menu, v => v.leagueListPrefab = Prefab<LeagueHeaderController>(h => { h.manualUpdate = true; h.showTimer = true; }));
        menu.rewardsController = Inactive<RaceRewardsController>(menu.transform);
        Wired(menu);
        // Every other menu is a plain screen here.
        foreach (var field in typeof(MenuStateController).GetFields().Where(f => f.FieldType == typeof(GameObject)))
        {
            var go = (GameObject)field.GetValue(menu);
            if (field.Name == "loading" || field.Name.StartsWith("topBar") || field.Name == "bottomBar" || field.Name == "BG" || field.Name == "garageRender")
                continue;
            var screen = go.GetComponent<BaseMenuController>() ?? go.AddComponent<BaseMenuController>();
            screen.menuTitle = screen.menuTitle ?? "";
            go.SetActive(false);
        }
        new GameObject("Title").AddComponent<TMPro.TextMeshProUGUI>().transform.SetParent(menu.topBarWindow.transform, false);
        menu.gameObject.SetActive(true);
        return menu;
    }

    /// <summary>A league header that shows the league it is given (trophy range, progress, season timer, what's new).</summary>
    static LeagueHeaderController Header(Transform parent)
    {
        var header = Wired(Inactive<LeagueHeaderController>(parent, h => { h.manualUpdate = true; h.showTimer = true; }));
        header.gameObject.SetActive(true);
        return header;
    }

    /// <summary>A menu screen: its component on a hidden child of the menu, inspector values set, its references wired.</summary>
    static GameObject Screen<T>(MenuStateController menu, System.Action<T> inspector) where T : BaseMenuController
    {
        var screen = Wired(Inactive(menu.transform, inspector));
        screen.menuTitle = "";
        return screen.gameObject;
    }

    /// <summary>A prefab: a wired component on an object under an inactive holder, so only its copies run.</summary>
    static GameObject Prefab<T>(System.Action<T> inspector = null) where T : Component
    {
        var holder = new GameObject(typeof(T).Name + " prefab");
        holder.SetActive(false);
        var part = Wired(Inactive(holder.transform, inspector));
        part.gameObject.SetActive(true);
        return part.gameObject;
    }

    static T Inactive<T>(Transform parent, System.Action<T> inspector = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        T component = go.AddComponent<T>();
        if (inspector != null) inspector(component);
        return component;
    }

    static T Wired<T>(T component) where T : Component { return global::Prefab.Wire(component); }
}
