/*
 * Runs the after-race reward sequence as a chain of callbacks. StartRewards switches to the empty
 * menu and sets a flag. Update then waits until the backend is not refreshing and either returns
 * to the previous menu when an account is in use, or starts CheckChest. Experience gain, level up,
 * league progress and league up follow in that order, each calling the next when it finishes or is
 * skipped, and the chain ends in BackToMenu. The level-up and league-up steps pause on a panel
 * until their claim method opens the matching chest and resumes the chain through a stored
 * callback.
 */
using System;
using GameAnalyticsSDK;
using UnityEngine;

public class RaceRewardsController: MonoBehaviour {
	private VallaNex.ActionHandler cachedActionHandler;

	/// <summary>
	/// Fetches the ActionHandler lazily and adds one to the game object when none exists, so the
	/// Delay, MoveTo and FadeTo calls below always have a handler.
	/// </summary>
	private VallaNex.ActionHandler actionHandler {
		get {
			if (cachedActionHandler == null) {
				cachedActionHandler = this.GetComponent<VallaNex.ActionHandler> ();				
			}
			if (cachedActionHandler == null) {
				cachedActionHandler = this.gameObject.AddComponent<VallaNex.ActionHandler> ();
			}
			return cachedActionHandler;
		}
		set{ cachedActionHandler = value; }
	}

	public ParticleSystem particles;
	public Transform stripe;
	public GameObject experienceGain;

	public GameObject chestRoot;
	public GameObject levelRoot;
	public GameObject leagueRoot;
	public GameObject leagueProgressRoot;

	public ChestOpenController chestController;

	/// <summary>
	/// These static event subscriptions are removed in OnDestroy; left in place, the static events
	/// would keep calling into a destroyed object.
	/// </summary>
	private void Awake () {
		ChestOpenController.OnAnimateIn += OnAnimateIn;
		Backend.OnLogin += OnBackendLogin;
	}

	private void OnDestroy () {
		ChestOpenController.OnAnimateIn -= OnAnimateIn;
		Backend.OnLogin -= OnBackendLogin;
	}

	private void OnBackendLogin (bool success) {
	}

	/// <summary>
	/// Each time a chest animates in, the stripe slides in if it is hidden, and particles burst one
	/// second later.
	/// </summary>
	private void OnAnimateIn () {
		ShowStripe ();
		actionHandler.Delay (1f).Func (this.gameObject, (GameObject go) => {
			ShowParticles ();
		});
	}

	private bool DidAdvanceToNextLeague () {
		// A league advance is reported when the league-up chest is among the chests ChestHelper
		// holds.
		return ChestHelper.ContainsChest (new [] {
            ChestHelper.LeageUpChest
        });
	}

	private bool DidGetLevel () {
		return ExperienceManager.Instance.GetExperienceLevel ().gainedLevel;
	}

	/// <summary>
	/// Any chest error shows a popup, and dismissing it returns to the previous menu, which ends
	/// the sequence.
	/// </summary>
	private void ErrorHandler (string errSubject, string errMessage) {
		PopupController.Instance.ShowPlainText (errSubject, errMessage, (bool ok) => {
			BackToMenu ();
		}, true);
	}

	public void StartRewards () {
		Debug.Log ("start rewards!");
		// The flag defers the real work to Update, which starts it only once the backend has
		// stopped refreshing.
		startRewards = true;
		MenuStateController.Instance.OpenMenu (MenuState.EMPTY);
	}

	private void CheckChest () {
		ChestHelper chestHelper = new ChestHelper (ErrorHandler);

		// Every opened chest's completion calls CheckChest again. All after-race chests are
		// therefore drained before any bonus chest, and the chain moves on only when neither set
		// has a chest left.
		if (ChestHelper.HasChest (ChestHelper.AfterRaceChests)) {
			chestController.OpenChest (delegate {
				Debug.Log ("SR: open chest, check next");
				CheckChest ();
			}, ErrorHandler, ChestHelper.AfterRaceChests);
		}
		else if (ChestHelper.HasChest (ChestHelper.BonusChests)) {
			chestController.OpenChest (delegate {
				Debug.Log ("SR: open bonus chest, check next");
				CheckChest ();
			}, ErrorHandler, ChestHelper.BonusChests);
		}
		else {
			Debug.Log ("SR: no chests left");
			AfterAllChests ();
		}
	}

	private void AfterAllChests () {
		experienceGain.SetActive (false);
		leagueProgressRoot.SetActive (false);
		ExperienceGainAnimation (delegate {
			Debug.Log ("SR: experience check end");
			LevelUpAnimation (delegate {
				Debug.Log ("SR: level up check end");
				LeagueProgressAnimation (delegate {
					Debug.Log ("SR: league progress check");
					LeagueUpAnimation (delegate {
						Debug.Log ("SR: league up check");
						BackToMenu ();
					});
				});
			});
		});
	}

	private void HideExperienceGain () {
		experienceGain.SetActive (false);
	}

	public void BackToMenu () {
		Debug.Log ("back to menu");
		experienceGain.SetActive (false);
		stripe.gameObject.SetActive (false);
		chestRoot.SetActive (false);
		actionHandler.Delay (0.3f).Func (this.gameObject, (GameObject go) => {
			MenuStateController.Instance.ReturnToPrevious ();
		});
	}

	private void ShowStripe () {
		if (!stripe.gameObject.activeInHierarchy) {
			Debug.Log ("ShowStripe");
			// The stripe starts at x 1500, off to the right, keeping its own y, and slides to x 0
			// over 0.35 s.
			stripe.localPosition = new Vector3 (1500, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0);
			stripe.gameObject.SetActive (true);
			actionHandler.MoveTo (stripe.gameObject, new Vector3 (0, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.35f, VallaNex.Easing.EasingType.SINE_OUT);
		}
	}

	private bool ShouldShowExperience () {
		// Experience is shown only when the last grant was positive and a profile exists.
		return ExperienceManager.Instance.GetExperienceLevel ().lastExpGiven > 0 && Profile.GetProfile () != null;
	}

	private void ExperienceGainAnimation (Action callback) {
		if (ShouldShowExperience ()) {
			ShowStripe ();
			experienceGain.SetActive (true);
			leagueRoot.SetActive (false);
			chestRoot.SetActive (false);
			leagueProgressRoot.SetActive (false);
			// Timeline: the panel slides in from x 1500 over 0.6 s, waits until 3 s, and slides
			// out to -1500 over 0.6 s. At 3.6 s, when the slide-out ends, it is hidden and the
			// callback runs.
			experienceGain.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (1500f, 0, 0);
			actionHandler.MoveTo (experienceGain, new Vector3 (0, experienceGain.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.6f, VallaNex.Easing.EasingType.SINE_OUT);
			actionHandler.Delay (3).MoveTo (experienceGain,
				new Vector3 (0, experienceGain.GetComponent<RectTransform> ().anchoredPosition.y, 0), new Vector3 (-1500, experienceGain.GetComponent<RectTransform> ().anchoredPosition.y, 0),
				0.6f, VallaNex.Easing.EasingType.SINE_OUT
			);
			actionHandler.Delay (3.6f).Func (this.gameObject, (GameObject go) => {
				experienceGain.SetActive (false);
				callback ();
			});
		}
		else {
			Debug.Log ("no experience available");
			callback ();
		}
	}

	private void LeagueProgressAnimation (Action callback) {
		// This step runs only after a league game. While sliding in, the panel fades its alpha
		// from 0 to 1 over 0.4 s, and the stripe leaves together with it at 3 s.
		if (chestController.WasLeagueGame) {
			experienceGain.SetActive (false);
			leagueRoot.SetActive (false);
			chestRoot.SetActive (false);
			leagueProgressRoot.GetComponent<RectTransform> ().anchoredPosition = new Vector3 (1500f, 0, 0);
			leagueProgressRoot.SetActive (true);
			leagueProgressRoot.GetComponent<CanvasGroup> ().alpha = 0f;
			actionHandler.MoveTo (leagueProgressRoot, new Vector3 (0, leagueProgressRoot.GetComponent<RectTransform> ().anchoredPosition.y, 0), 0.6f, VallaNex.Easing.EasingType.SINE_OUT);
			actionHandler.FadeTo (leagueProgressRoot, 1f, 0.4f, VallaNex.Easing.EasingType.SINE_OUT);
			actionHandler.Delay (3).MoveTo (leagueProgressRoot,
				new Vector3 (0, leagueProgressRoot.GetComponent<RectTransform> ().anchoredPosition.y, 0), new Vector3 (-1500, leagueProgressRoot.GetComponent<RectTransform> ().anchoredPosition.y, 0),
				0.6f, VallaNex.Easing.EasingType.SINE_OUT
			);
			actionHandler.Delay (3).MoveTo (stripe.gameObject,
				new Vector3 (0, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0), new Vector3 (-1500, stripe.GetComponent<RectTransform> ().anchoredPosition.y, 0),
				0.6f, VallaNex.Easing.EasingType.SINE_OUT
			);

			actionHandler.Delay (3.6f).Func (this.gameObject, (GameObject go) => {
				leagueProgressRoot.SetActive (false);
				callback ();
			});

		}
		else {
			callback ();
		}
	}

	/// <summary>
	/// Holds the rest of the chain while the league-up panel waits for OnClaimLeagueBonus.
	/// </summary>
	private Action leagueCallBack;

	private void LeagueUpAnimation (Action callback) {
		if (DidAdvanceToNextLeague ()) {
			leagueCallBack = callback;
			ShowLeagueUp ();
		}
		else {
			callback ();
		}
	}

	public void ShowLeagueUp () {
		Debug.Log ("show league up");
		SoundManager.Instance.PlaySound ("LEAGUE_UP");
		stripe.gameObject.SetActive (false);
		MenuStateController.Instance.OpenMenu (MenuState.EMPTY);
		actionHandler.Delay (0.25f).Func (this.gameObject, (GameObject go) => {
			leagueRoot.SetActive (true);
			leagueRoot.GetComponent<BaseTransition> ().AnimateIn (null);
			ShowParticles ();
		});
	}


	public void OnClaimLeagueBonus () {
		// After the panel animates out, the league-up chest is opened, and its completion resumes
		// the chain through leagueCallBack.
		leagueRoot.GetComponent<BaseTransition> ().AnimateOut (() => {
			leagueRoot.SetActive (false);
			chestController.OpenChest (delegate {
				Debug.Log ("OnClaimLeagueBonus complete");
				leagueCallBack ();
			}, ErrorHandler, new [] { ChestHelper.LeageUpChest });
		});
	}

	private Action levelUpCallBack;

	private void LevelUpAnimation (Action callback) {
		if (DidGetLevel ()) {
			levelUpCallBack = callback;
			ExperienceManager.Instance.ResetLevel ();
			ShowLevelUp ();
		}
		else {
			callback ();
		}
	}

	public void ShowLevelUp () {
		SoundManager.Instance.PlaySound ("LEVEL_UP");
		stripe.gameObject.SetActive (false);
		MenuStateController.Instance.OpenMenu (MenuState.EMPTY);
		actionHandler.Delay (0.25f).Func (this.gameObject, (GameObject go) => {
			levelRoot.SetActive (true);
			levelRoot.GetComponent<BaseTransition> ().AnimateIn (null);
			ShowParticles ();
		});
	}

	public void OnClaimLevelBonus () {
		levelRoot.GetComponent<BaseTransition> ().AnimateOut (() => {
			levelRoot.SetActive (false);
			Debug.Log ("OnClaimLevelBonus");
			chestController.OpenChest (delegate {
				Debug.Log ("OnClaimLevelBonus complete");
				levelUpCallBack ();
			}, ErrorHandler, new [] { ChestHelper.LevelUpChest });
		});

	}

	public void ShowParticles () {
		// The integer Random.Range excludes its upper bound, so each burst emits 20 to 29
		// particles.
		particles.Emit (UnityEngine.Random.Range (20, 30));
	}

	public bool startRewards;

	/// <summary>
	/// The flag is cleared as soon as the backend is not refreshing, so each StartRewards call
	/// starts the sequence at most once. If another menu is open by then, nothing starts and an
	/// error is logged.
	/// </summary>
	void Update () {
		if (startRewards && !Backend.Instance.Refreshing ()) {
			startRewards = false;
			if (MenuStateController.Instance.GetMenu ().state == MenuState.EMPTY) {
				if (Backend.AccountInUse) {
					BackToMenu ();
				}
				else {
					Debug.Log ("started actual rewards after backend");
					CheckChest ();
				}

			}
			else {
				Debug.LogError ("tried to start reward while not in empty menu. MenuState: " + MenuStateController.Instance.GetMenu ().state);
			}
		}
	}
}
