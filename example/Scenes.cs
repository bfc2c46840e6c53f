using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The engine's part in loading a scene, for the start and the tests alike: the first scene (init) is built as the game
/// starts, and each scene the game loads by name later (splash, mainmenuNew, a track) is built once, when it loads
/// (SceneManager.sceneLoaded), into the scene being loaded, before the game's own sceneLoaded handlers run.
/// </summary>
public static class Scenes
{
    static bool hooked;

    /// <summary>The game starts: the init scene with the backend at this address; later scenes are built as they load.</summary>
    public static GameObject Start(string backendUrl)
    {
        if (!hooked)
        {
            hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => Build(scene.name);
        }
        return InitScene.Build(backendUrl);
    }

    /// <summary>The start has run its course: the init scene is gone, the main menu loaded behind the splash screen, and
    /// the splash shows its Play button.</summary>
    public static bool SplashShowsPlay()
    {
        return SceneManager.GetActiveScene().name == Singleton.splashScene && AsyncSceneManager.Instance.ItemCount() == 0
            && SplashMenuController.Instance.playButton.gameObject.activeInHierarchy;
    }

    static void Build(string scene)
    {
        if (scene == Singleton.splashScene)
            Splash();
        else if (scene == Singleton.mainmenuScene)
            MainMenuScene.Build();
        else if (LevelManager.Instance != null && LevelManager.Instance.levels.Any(l => l.SceneName == scene))
            RaceScene.Build();
    }

    /// <summary>What the `splash` scene holds: SplashMenuController with its Play, Facebook and Twitter buttons, fade and
    /// loading texts.</summary>
    static void Splash()
    {
        var splash = new GameObject("Splash");
        splash.SetActive(false);
        var controller = Prefab.Wire(splash.AddComponent<SplashMenuController>());
        controller.startFade.AddComponent<UnityEngine.UI.Image>();
        Prefab.Tap(controller.playButton.gameObject, controller.OnPlayButton);
        Prefab.Tap(controller.contentWindow.transform, controller.OnFacebookButton);
        Prefab.Tap(controller.contentWindow.transform, controller.OnTwitterButton);
        splash.SetActive(true);
    }
}
