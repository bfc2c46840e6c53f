using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The engine stand-in and the game's singletons are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh engine world in a temporary data folder for each test.</summary>
public static class TestWorld
{
    /// <summary>A fresh world; with a data folder given, the same install started again (its saves kept).</summary>
    public static string Reset(string scene = "init", string dataPath = null)
    {
        dataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataPath);
        EngineLoop.Reset(dataPath, scene);
        // What the game caches in statics lives as long as the process; a new install starts without it.
        foreach (var field in new[] { (typeof(EconomyHelper), "CachedResponse"), (typeof(MyPlayer), "_me"), (typeof(Profile), "cachedProfile"), (typeof(GameManager), "_GlobalSettings"), (typeof(ClanHelper), "cachedResponse") })
            field.Item1.GetField(field.Item2, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        GameRoom.CurrentRoom = null;
        // The menu graph is built again by the first main menu of a new install.
        MenuStateController.init = MenuStateController.initMainMenu = false;
        MenuStateController.rootTabs.Clear();
        MenuStateController.garageMenus.Clear();
        PopupController.ForceKeepOpen = LoginCheck.active = false; // LoginCheck's popups hold them for the process
        ((System.Collections.IDictionary)typeof(HighscoreHelper).GetField("HighscoreCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        foreach (var cache in new[] { (typeof(ClanHelper), "requestCache"), (typeof(Profile), "ProfilePictureCache") })
            ((System.Collections.IDictionary)cache.Item1.GetField(cache.Item2, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        return dataPath;
    }

    /// <summary>
    /// A backend stand-in with the shared config published (or the one given), and the game started from the init
    /// scene until the player is logged in and the login chain has finished. The caller disposes the backend.
    /// </summary>
    public static BackendServer StartLoggedIn(BackendServer backend = null)
    {
        backend = backend ?? InitScene.StartBackend();
        Reset();
        Scenes.Start(backend.Url);
        Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn && backend.State.Players.ContainsKey(Backend.Instance.myDevice)
            && Me(backend).Profile.ContainsKey("facebook"), 20), "the game did not log in");
        return backend;
    }

    /// <summary>The splash screen once the init scene is gone, the main menu loaded behind it and its Play button shown.</summary>
    public static SplashMenuController Splash()
    {
        Until(Scenes.SplashShowsPlay, 10);
        return SplashMenuController.Instance;
    }

    /// <summary>The splash screen's Play button, as a returning player (past the tutorial) taps it: the main menu opens.</summary>
    public static MenuStateController MainMenu()
    {
        TutorialSceneController.IsTutorialCompleted = true;
        Tap(Splash().playButton);
        Until(() => MenuStateController.Instance != null && MenuStateController.Instance.mainMenu.activeSelf);
        EngineLoop.RunFrames(40);
        return MenuStateController.Instance;
    }

    /// <summary>The makers publish the shipped shared config to the backend, changed as given (in a world of its own).</summary>
    public static void Publish(BackendServer backend, Action<CloudPlayerPrefs> change)
    {
        Reset();
        var maker = new GameObject("Prefs");
        maker.SetActive(false);
        InitScene.SetField(maker.AddComponent<CloudPlayerPrefs>(), "is_shared", true);
        maker.SetActive(true); // holds the shipped config
        change(CloudPlayerPrefs.SharedInstance);
        backend.State.SharedSave = CLZF2.Compress(CloudPlayerPrefs.SharedInstance.CreateBytes());
    }

    /// <summary>The player as the backend stand-in holds it.</summary>
    public static Player Me(BackendServer backend) { return backend.State.Players[Backend.Instance.myDevice]; }

    /// <summary>The player read again from the backend, as the game does after a change it did not make.</summary>
    public static void Refresh()
    {
        bool done = false;
        Backend.Instance.Refresh(r => done = true);
        Until(() => done);
    }

    public static void Until(Func<bool> condition, float seconds = 5) { Assert.True(EngineLoop.RunUntil(condition, seconds)); }

    /// <summary>The player taps the button: it is shown and takes taps (a popup's button only while the popup is up).</summary>
    public static void Tap(Button button)
    {
        var popup = button.GetComponentInParent<PopupController>();
        Assert.True(button.gameObject.activeInHierarchy && button.IsInteractable() && (popup == null || popup.enabled), button.name + " can't be tapped");
        button.onClick.Invoke();
    }

    /// <summary>The player taps the button of that name on a screen, bar, popup or row.</summary>
    public static void Tap(GameObject screen, string button) { Tap(screen.GetComponentsInChildren<Button>(true).Single(b => b.name == button)); }

    public static void Tap(Component screen, string button) { Tap(screen.gameObject, button); }

    /// <summary>The popup's yes button.</summary>
    public static void Yes() { Tap(PopupController.Instance.YesButton); }

    /// <summary>The player opens the drop-down and picks the item.</summary>
    public static void Pick(MyDropDown dropDown, string item)
    {
        Tap(dropDown.GetComponent<Button>());
        Tap(dropDown.dropDownPanel.GetComponentsInChildren<DropDownMenuItem>().Single(i => i.value == item).GetComponent<Button>());
    }

    /// <summary>The player taps a screen's button, and the menu it opens has animated in.</summary>
    public static void Open(GameObject screen, string button, MenuState opens)
    {
        Tap(screen, button);
        EngineLoop.RunFrames(40);
        Assert.Equal(opens, MenuStateController.Instance.GetMenuState());
    }

    /// <summary>A screen's component, with the references its prefab would hold wired, made active.</summary>
    public static T Screen<T>(Action<T> inspector = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.AddComponent<RectTransform>();
        T component = Prefab.Wire(go.AddComponent<T>());
        if (inspector != null) inspector(component);
        go.SetActive(true);
        return component;
    }
}
