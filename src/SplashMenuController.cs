/*
 * Drives the splash screen: a fade-in that also starts loading the main menu scene, and a play
 * button held back until a login has been recorded. Pressing play either unloads the splash toward
 * the main menu or starts the first career track, then raises OnPlayButtonPressed for listeners
 * such as AnalyticsManager.
 */
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using I2.Loc;

public class SplashMenuController : BaseMenuController
{
    public GameObject startFade, sceneRoot;
    public Camera mainCam;
    public Button playButton;
    public GameObject loadingIndicator, loadingText;

    /// <summary>
    /// Request flag: Update runs StartFade on the first frame it sees true, then clears it.
    /// </summary>
    public static bool initFade = false;

    ActionHandler fadeActions;

    public static SplashMenuController Instance = null;

    public static event System.Action OnPlayButtonPressed;

    public void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public override void OnBackButton()
    {
        // Prefs are saved before the app is killed so pending values are written.
        PopupController.Instance.ConfirmationPopup(ScriptLocalization.Get("EXIT_SKIDSTORM"), ScriptLocalization.Get("CONFIRM_EXIT"), delegate(bool ok)
        {
            if (ok)
            {
                Crasheye.AddExtraData("exit", "ok");
                Debug.Log("ok button");
                CloudPlayerPrefs.Instance.Save();
                ApplicationUtils.KillApplication();
            }
            else
            {
                Debug.Log("cancel button");
            }
        });
    }

    public void StartFade()
    {
        Debug.Log("start splash");

        AsyncSceneManager.Instance.AsyncLoad(Singleton.mainmenuScene, AsyncSceneManager.ActionType.LOAD);
        // fadeActions is assigned only here, so ShowLoading, which clears its actions, needs
        // StartFade to have run first.
        fadeActions = gameObject.AddComponent<ActionHandler>();
        startFade.SetActive(true);
        // Fades the overlay from 1 to 0 over 0.7 seconds, then hides it.
        fadeActions.FadeTo(startFade, 1, 0, 0.7f, Easing.EasingType.EASE_OUT).Func(gameObject, delegate(GameObject go)
        {
            startFade.SetActive(false);
        }, null, 0f, Easing.EasingType.LINEAR);

        MusicManager.Instance.PlayMusic("MENU_MUSIC");

        Crasheye.AddExtraData("splash", "ok");
    }

    /// <summary>
    /// Makes the prefs save below happen once per controller instead of every frame.
    /// </summary>
    bool saved = false;

    public override void Update()
    {
        base.Update();

        if (initFade)
        {
            StartFade();
            initFade = false;
        }

        // Once any login is seen, the stored hasLoggedIn flag keeps the play button visible on
        // later launches, even before the backend logs in again.
        if (CloudPlayerPrefs.Instance.GetInt("hasLoggedIn", 0) == 0 &&
            !Backend.HasLoggedIn &&
            !Backend.AccountInUse)
        {
            playButton.gameObject.SetActive(false);
            loadingIndicator.SetActive(true);
        }
        else
        {
            CloudPlayerPrefs.Instance.SetInt("hasLoggedIn", 1);

            if (!saved)
            {
                saved = true;
                CloudPlayerPrefs.Instance.Save();
            }

            playButton.gameObject.SetActive(true);
            loadingIndicator.SetActive(false);
        }
    }

    public void OnPlayButton()
    {
        // A profile rank above 0 counts as a finished tutorial.
        if (Profile.GetProfile().root.GetInt("rank", 0) > 0 && !TutorialSceneController.IsTutorialCompleted)
        {
            TutorialSceneController.IsTutorialCompleted = true;
        }

        // Device types at or after Mobile in the enum's order also skip the tutorial race.
        if (Backend.AccountInUse || TutorialSceneController.IsTutorialCompleted || (int)Backend.Instance.deviceType >= (int)Backend.DeviceType.Mobile)
        {
            LoadMainMenu();
        }
        else
        {
            ShowLoading();

            CloudPlayerPrefs.Instance.SetInt("firstRace", 1);

            CupDef defaultCup = LevelManager.Instance.careerCup;

            GameManager.GrandPrix(defaultCup.tracks[0]);
        }

        // Raised on both paths, after navigation has started.
        if (OnPlayButtonPressed != null)
        {
            OnPlayButtonPressed();
        }
    }

    public void ShowLoading()
    {
        fadeActions.ClearActions();
        contentWindow.SetActive(false);
        startFade.SetActive(true);
        // Reuses the fade overlay as a half-transparent black backdrop behind the loading text.
        startFade.GetComponent<Image>().color = new Color(0, 0, 0, 0.5f);
        loadingText.SetActive(true);
    }

    public void LoadMainMenu()
    {
        ShowLoading();

        AsyncSceneManager.Instance.AsyncLoad("splash", AsyncSceneManager.ActionType.UNLOAD);
        MenuStateController.initMainMenu = true;
    }

    public void OnFacebookButton()
    {

    }

    public void OnTwitterButton()
    {

    }
}
