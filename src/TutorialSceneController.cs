/*
 * Drives the tutorial scenes as a persistent singleton. The first instance survives scene loads
 * and hooks the checkpoint, car reset, race start and scene load events; later instances destroy
 * themselves, and the object also destroys itself once a non-tutorial scene loads. In "Tutorial_3"
 * the player is asked to fill the nitro. Update then runs Phase2 when the beam is closed and boost
 * is full: it opens the beam, resets the car, pans the camera, and later re-enables camera
 * control. Reaching the last checkpoint of any tutorial scene marks the tutorial completed and
 * fades to the main menu.
 */
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;

public class TutorialSceneController : ActionBehaviour {
	public static TutorialSceneController Instance;

	private bool boostsFilled;

	private void Awake () {
		if (Instance == null) {
			Instance = this;
			VallaNex.ActionHandler handler = actionHandler;
			DontDestroyOnLoad (gameObject);
			LapCheck.OnCheckpoint += OnCheckpoint;
			ArcadeCarController.OnResetToRoad += OnCarReset;
			Race.OnRaceStart += OnRaceStart;
			SceneManager.sceneLoaded += OnSceneLoaded;
		}
		else {
			Destroy (gameObject);
		}
	}

	private void OnDestroy () {
		ArcadeCarController.OnResetToRoad -= OnCarReset;
		LapCheck.OnCheckpoint -= OnCheckpoint;
		Race.OnRaceStart -= OnRaceStart;
		SceneManager.sceneLoaded -= OnSceneLoaded;
	}

	private void OnSceneLoaded (Scene scene, LoadSceneMode mode) {
		if (!scene.name.StartsWith ("Tutorial")) {
			// Destroying the object runs OnDestroy, which removes all four handlers from the
			// static events.
			Destroy (gameObject);
		}
	}

	private void OnRaceStart () {
		string currentScene = SceneManager.GetActiveScene ().name;
		if (currentScene == "Tutorial_3") {
			SetTutorialText ("Fill all nitro bars to continue.");
		}
	}

	public void SetTutorialText (string text) {
		UI.Instance.SetTutorialText (true, text);
	}

	public void HideTutorialText () {
		UI.Instance.SetTutorialText (false, string.Empty);
	}

	private void OnCarReset (ArcadeCarController car) {
		if (boostsFilled) {
			// Once Phase2 has set boostsFilled, every reset refills boost to 1 and stops boosting,
			// so respawning before the jump keeps a full nitro bar.
			car.boostAmount = 1;
			car.boosting = false;
		}
	}

	private void OnCheckpoint (LapCheck lapCheck, Checkpoint checkpoint) {
		string currentScene = SceneManager.GetActiveScene ().name;
		if (currentScene.StartsWith ("Tutorial")) {
			List<Checkpoint> checkpoints = SceneReferences.Instance.Checkpoints;
			// Only the last entry in the scene's checkpoint list ends the tutorial; earlier
			// checkpoints are ignored.
			if (checkpoint == checkpoints [checkpoints.Count - 1]) {
                HideTutorialText();
				IsTutorialCompleted = true;
				LoadScene (Singleton.mainmenuScene);
			}
		}
	}

	public static bool IsTutorialCompleted {
		get { //we have done tutorial if we either have completed, or it was completed a lon time ago, and then the cloud key was lost
			if (PlayerPrefs.GetInt ("skip_tutorial", 0) > 0) return true;
			return ( int ) CloudPlayerPrefs.Instance.GetInt ("tutorial_completed", 0) > 0;
		}
		set {
			// Only the cloud key is written. A local "skip_tutorial" value above zero still makes
			// the getter return true whatever is set here.
			CloudPlayerPrefs.Instance.SetInt ("tutorial_completed", value ? 1 : 0);
		}
	}

	private void Update () {
		string currentScene = SceneManager.GetActiveScene ().name;
		if (currentScene == "Tutorial_3") {
			if (BeamController.Instance != null && !BeamController.Instance.IsOpen && GameManager.Instance.PlayerCar.boostAmount >= 1) {
				Phase2 ();
			}
		}
	}

	private void Phase2 () {
        var camera = CameraController.Instance;
		var interpolate = Camera.main.GetComponent<InterpolateController> ();
		// The flag is set before the reset, so if the reset raises OnResetToRoad, OnCarReset
		// already refills the boost.
		boostsFilled = true;
		BeamController.Instance.OpenBeam ();
		GameManager.Instance.PlayerCar.ResetToCheckpoint (true);
		SetTutorialText ("Use nitro to jump over the canyon!");

        // Both camera scripts stay off while the tween below moves the camera; they are turned
        // back on after the 1.3 s pan plus a 2 s hold.
        camera.enabled = false;
        interpolate.enabled = false;


		Vector3 startPos = camera.GetTargetPos (GameManager.Instance.PlayerCar.transform);
        Vector3 startPosInterp = interpolate.transform.position;

        interpolate.ResetPosition();
        interpolate.ResetRotation();

		// The camera object is lerped from the interpolator's earlier position to the camera's
		// target for the player car.
		Vector3 targetPos = startPos;
		//slowly focus in on the player car
		actionHandler.Func (camera.gameObject, null, (GameObject go, float t) => {
            go.transform.position = Vector3.Lerp(startPosInterp, targetPos, t);
		}, 1.3f, VallaNex.Easing.EasingType.SINE_OUT).Delay (2).Func (gameObject, (GameObject go) => {
            camera.enabled = true;
            interpolate.enabled = true;
            interpolate.ResetPosition ();
            interpolate.ResetRotation ();
            // OnWakeUp removes itself, so the jump tutorial is shown once per subscription.
            camera.onWakeUp += OnWakeUp;
        });
	}

	public void OnWakeUp () {
        CameraController.Instance.onWakeUp -= OnWakeUp;
		MenuTutorialController.Instance.ShowTutorial ("TUTORIAL_JUMP", 0.35f);
		TutorialController.Instance.ShowTutorialManual ();
		// A time scale of 0 freezes scaled game time while the jump tutorial is up.
		Time.timeScale = 0;
	}

	private void LoadScene (string scene) {
		// The player car is handed to AI before the fade to the given scene starts.
		GameManager.Instance.PlayerCar.SwitchToAI ();
		UI.Instance.FadeToBlack (scene);
	}
}
