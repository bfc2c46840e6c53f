using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// What the `mainmenuNew` scene holds, made as the engine would load it: the skin atlas the car previews draw with, and
/// MenuStateController with the screens a caller gives and a plain screen for every other menu, each screen's
/// references wired as its prefab holds them; screens start hidden until MenuStateController opens one. The menu is
/// active (its Awake has run); its Start runs on the next frame.
/// </summary>
public static class MainMenuScene
{
    static readonly string[] NotMenus = { "loading", "topBar", "topBarWindow", "bottomBar", "BG", "garageRender" };

    /// <summary>The scene loaded on a fresh start of the game: the menu graph is built again from the main menu.</summary>
    public static MenuStateController Build(Action<MenuStateController> screens, int depth = 0)
    {
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Frame();
        MenuStateController.init = false;
        MenuStateController.rootTabs.Clear();
        MenuStateController.garageMenus.Clear();
        return Menu(screens, depth);
    }

    /// <summary>The scene's objects, made in the scene the game has loaded (its menu graph kept); the menu's references
    /// wired to the depth given.</summary>
    public static MenuStateController Menu(Action<MenuStateController> screens, int depth = 0)
    {
        Prefab.Part<SkinAtlasRenderer>(null, a => {
            a.gameObject.AddComponent<Camera>();
            a.combinedMaterial = new Material(Shader.Find("Unlit/Texture"));
            a.combinedMaterialInGame = new Material(Shader.Find("Unlit/Texture"));
            a.ghostMaterial = new Material(Shader.Find("Ghost"));
        }).gameObject.SetActive(true);
        var menu = Prefab.Part(null, screens, depth);
        foreach (var field in typeof(MenuStateController).GetFields().Where(f => f.FieldType == typeof(GameObject) && !NotMenus.Contains(f.Name)))
        {
            var go = (GameObject)field.GetValue(menu);
            var screen = go.GetComponent<BaseMenuController>() ?? go.AddComponent<BaseMenuController>();
            screen.menuTitle = screen.menuTitle ?? "";  // a serialized string is never null
            go.transform.SetParent(menu.transform, false);
            go.SetActive(false);
        }
        Prefab.Text(menu.topBarWindow.transform);
        menu.gameObject.SetActive(true);
        return menu;
    }
}
