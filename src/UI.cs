using UnityEngine;
using UnityEngine.SceneManagement;
using VallaNex;

/// <summary>
/// In-race HUD: the touch buttons, the HUD panel, the tutorial text and the results screen.
/// Buttons and HUD fade through their CanvasGroups on two separate handlers, so clearing the
/// button fades leaves the HUD alone.
/// </summary>
public class UI : MonoBehaviour
{
	public static UI Instance;

	/// <summary>
	/// Touch buttons; the same object as the in-race TutorialController, which sets its alpha too.
	/// </summary>
	public CanvasGroup buttons;
	public CanvasGroup hud;
	public GameObject pauseButton;

	/// <summary>
	/// Pressed highlights of the steering and boost buttons.
	/// </summary>
	public GameObject leftPressed, rightPressed, leftBoostPressed, rightBoostPressed;

	public GameObject boostTutorial;
	public TMPro.TextMeshProUGUI tutorialText;
	public ResultsScreen resultsScreen;

	/// <summary>
	/// Screen y between the steering band and the boost area.
	/// </summary>
	[System.NonSerialized]
	public float buttonBorder;

	/// <summary>
	/// Set once the finish animation is over; the next Update shows the results screen and clears it.
	/// </summary>
	[System.NonSerialized]
	public bool CanShowResults;

	private ActionHandler buttonActions;
	private ActionHandler hudActions;

	void Awake()
	{
		Instance = this;
		buttonBorder = Screen.height * 0.5f;
		buttonActions = gameObject.AddComponent<ActionHandler>();
		hudActions = gameObject.AddComponent<ActionHandler>();
		TutorialController.OnTutorialClose += OnTutorialClose;
	}

	void OnDestroy()
	{
		TutorialController.OnTutorialClose -= OnTutorialClose;
	}

	void Update()
	{
		if (CanShowResults)
		{
			CanShowResults = false;
			resultsScreen.Show();
		}
	}

	/// <summary>
	/// Fades the buttons to the saved button alpha or out; the pause button goes with them.
	/// </summary>
	public void EnableButtons(bool enable, float time)
	{
		buttonActions.ClearActions();
		buttonActions.FadeTo(buttons.gameObject, enable ? SettingsManager.GetFloat("buttonAlpha") : 0f, time, Easing.EasingType.LINEAR);
		pauseButton.SetActive(enable);
	}

	public void EnableHUD(bool enable, float time)
	{
		hudActions.ClearActions();
		hudActions.FadeTo(hud.gameObject, enable ? 1f : 0f, time, Easing.EasingType.LINEAR);
	}

	/// <summary>
	/// Stops a running button fade, so a caller can set the button alpha itself.
	/// </summary>
	public void ClearButtonActions()
	{
		buttonActions.ClearActions();
	}

	public void SetButtons(bool left, bool right, bool leftButton, bool rightButton)
	{
		leftPressed.SetActive(left);
		rightPressed.SetActive(right);
		leftBoostPressed.SetActive(leftButton);
		rightBoostPressed.SetActive(rightButton);
	}

	public void SetTutorialText(bool show, string text)
	{
		tutorialText.text = text;
		tutorialText.gameObject.SetActive(show);
	}

	/// <summary>
	/// Points at the boost buttons until the tutorial closes.
	/// </summary>
	public void ShowBoostTutorial()
	{
		boostTutorial.SetActive(true);
	}

	void OnTutorialClose()
	{
		boostTutorial.SetActive(false);
	}

	/// <summary>
	/// A ghost being watched needs no driving buttons.
	/// </summary>
	public void GhostViewMode()
	{
		buttons.gameObject.SetActive(false);
	}

	/// <summary>
	/// The results Continue button: back to the menu, which shows the rewards. The first race, started from the
	/// splash, returns to the career as the menu opened from the splash does (MenuStateController's initMainMenu).
	/// </summary>
	public void OnContinueButton()
	{
		if (CloudPlayerPrefs.Instance.GetInt("firstRace", 0) > 0)
		{
			MenuStateController.MenuRoot = MenuStateController.career;
			MenuStateController.initMainMenu = true;
		}
		FadeToBlack(Singleton.mainmenuScene);
	}

	public void FadeToBlack(string scene)
	{
		SceneTransitionController.Instance.SceneTransitionIn(() => {
			SceneManager.LoadScene(scene);
		});
	}
}
