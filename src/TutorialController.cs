/*
 * In-game tutorial overlay with steps 0 (left), 1 (right) and 2 (boost). ShowTutorial shows one
 * step's panels, asks MenuTutorialController for the hint text, fades the overlay in and stops
 * time shortly after. UpdateInput moves from step 0 to step 1 on left input and exits on right
 * input in step 1 or on boost input in step 2. ExitTutorial fades out, restores the time scale,
 * raises OnTutorialClose and hides the hint.
 */
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using VallaNex.Easing;

public class TutorialController: MonoBehaviour
{
	public static TutorialController Instance;
	public Image fillImage, leftBG, rightBG,leftHide,rightHide, boostBG, boostHide;
	public TMPro.TextMeshProUGUI leftText, rightText, boostText;

	private ActionHandler actionHandler;
	private CanvasGroup canvasGroup;

	private ButtonSettingsController buttons;

	[System.NonSerialized]
	public bool IsActive;

	public static event System.Action OnTutorialClose;

	int activeTutorial = 0;

	float tutorialTimer = 0;

	public bool boostJumpTutorial;

	void Awake() {
		Instance = this;
		actionHandler = gameObject.AddComponent<ActionHandler>();
		// Unscaled time lets the handler's fades keep running while StopTime holds Time.timeScale
		// at 0.
		actionHandler.UseUnscaledTime = true;
		canvasGroup = GetComponent<CanvasGroup>();
		buttons = GetComponent<ButtonSettingsController>();
	}

	void Update() {
		if(IsActive)
			tutorialTimer += Time.unscaledDeltaTime;
    }

    public void ShowTutorialManual()
    {
        // Starts step 2 directly, without HideTutorial or StopTime, so time keeps running and only
        // the boost background is switched on.
        if (!IsActive)
        {
            IsActive = true;
            actionHandler.Func(gameObject, null, (go, t) =>
            {
                var a = Mathf.Lerp(0.0f, 0.85f, t);
                SetTutorialAlpha(a);
            }, 0.8f, EasingType.SINE_OUT);


            UI.Instance.ClearButtonActions();
            canvasGroup.alpha = 1.0f;
        }

        tutorialTimer = 0;

        boostJumpTutorial = true;
        activeTutorial = 2;
        boostBG.gameObject.SetActive(true);

    }

	public void ShowTutorial(int id) {
		activeTutorial = id;
		// Every panel is hidden first so only the chosen step's elements show.
		HideTutorial();
		if (id == 0) {
			leftBG.gameObject.SetActive(true);
            leftText.gameObject.SetActive(true);
            MenuTutorialController.Instance.ShowTutorial("TUTORIAL_LEFT", 0.35f);
		} else if (id == 1) {
			rightBG.gameObject.SetActive(true);
            rightText.gameObject.SetActive(true);
            MenuTutorialController.Instance.HideTutorial();
            MenuTutorialController.Instance.ShowTutorial("TUTORIAL_RIGHT", 0.35f);

		} else if (id == 2) {
			ArcadeCarController player = GameManager.Instance.PlayerCar;
			player.boostAmount = 0.4f;
			UI.Instance.ShowBoostTutorial();

            MenuTutorialController.Instance.ShowTutorial("TUTORIAL_BOOST", 0.35f);
        }

        tutorialTimer = 0;

        if (!IsActive) {
			IsActive = true;
			// Time is stopped after a 0.1 s Invoke; the overlay fade runs on unscaled time and is
			// not affected.
			Invoke("StopTime", 0.1f);
			actionHandler.Func(gameObject, null, (go, t) => {
				var a = Mathf.Lerp(0.0f, 0.85f, t);
				SetTutorialAlpha(a);
			}, 0.8f, EasingType.SINE_OUT);
                            

			UI.Instance.ClearButtonActions();
			canvasGroup.alpha = 1.0f;
		}
	}

	void StopTime() {
		Time.timeScale = 0;
	}

	public void UpdateInput(bool left, bool right, bool lBoost, bool rBoost) {
        // Because the timer resets on each ShowTutorial, input in the first 0.1 s of a step cannot
        // advance it.
        if (IsActive && tutorialTimer > 0.1f)
        {
			if (activeTutorial == 0 && left) {
				// Step 0 moves on by calling ShowTutorial again, which hides step 0's panels.
				activeTutorial++;
				ShowTutorial(activeTutorial);
			} else if (activeTutorial == 1 && right) {
				ExitTutorial();
			} else if (activeTutorial >= 2) {
				if (lBoost || rBoost) {
					ExitTutorial();
				}
			}
		}
	}

    public void HideTutorial() {
		fillImage.gameObject.SetActive(false);
		leftBG.gameObject.SetActive(false);
		rightBG.gameObject.SetActive(false);

		leftHide.gameObject.SetActive(false);
		rightHide.gameObject.SetActive(false);
		boostBG.gameObject.SetActive(false);
		boostHide.gameObject.SetActive(false);

		leftText.gameObject.SetActive(false);
		rightText.gameObject.SetActive(false);
		boostText.gameObject.SetActive(false);

    }

	private void SetTutorialAlpha(float a)
    {
		fillImage.SetAlpha(a);
		leftHide.SetAlpha(a);
		rightHide.SetAlpha(a);
		boostHide.SetAlpha(a);

		leftText.SetAlpha(a);
		rightText.SetAlpha(a);
		boostText.SetAlpha(a);

		// Backgrounds use 40% of the overlay alpha, so at the full 0.85 they reach 0.34.
		leftBG.SetAlpha(a*0.4f);
		rightBG.SetAlpha(a * 0.4f);
		boostBG.SetAlpha(a * 0.4f);
    }

	void ExitTutorial() {
		actionHandler.Func(gameObject, null, (go, t) => {
			var a = Mathf.Lerp(0.85f, 0.0f, t);
			SetTutorialAlpha(a);
		}, 0.6f, EasingType.SINE_OUT).Func(gameObject, (go) => {
			HideTutorial();
            // After the panels are hidden, the canvas group fades from its current alpha to the
            // buttonAlpha setting.
            actionHandler.FadeTo(gameObject, canvasGroup.alpha, SettingsManager.GetFloat("buttonAlpha"), 0.5f);
            UI.Instance.pauseButton.SetActive(true);
		});
		// Time and IsActive are restored right away, while the fade-out and panel hiding run
		// afterwards on the action handler.
		Time.timeScale = 1.0f;
		IsActive = false;
		if (OnTutorialClose != null) {
			OnTutorialClose();
		}
        MenuTutorialController.Instance.HideTutorial();

	}
}
