/*
 * Marks crash reports, starts loading the splash scene and keeps the screen from sleeping. After
 * the splash image fade ends, it unloads the init scene and sets SplashMenuController.initFade.
 */
using UnityEngine;
using VallaNex;
using UnityEngine.UI;

public class GameInitializer : ActionBehaviour {
	public Image splash;

	private void Awake () {
		Init ();

		Screen.sleepTimeout  = SleepTimeout.NeverSleep;

		actionHandler.FadeTo (splash.gameObject, 1.0f, 0.0f, .7f, Easing.EasingType.EASE_OUT)
			.Func(gameObject, (GameObject go) => {
				AsyncSceneManager.Instance.AsyncLoad("init", AsyncSceneManager.ActionType.UNLOAD);
				SplashMenuController.initFade = true;
			});
	}

	void Init() {
		// Old extra data is cleared first, so only this run's "init" marker remains.
		Crasheye.CleanExtraData();
		Crasheye.AddExtraData("init", "ok");
		AsyncSceneManager.Instance.AsyncLoad ("splash", AsyncSceneManager.ActionType.LOAD);
	}
}
