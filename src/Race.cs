/*
 * Drives a race through WAITING, STARTING, STARTED and FINISHED. The start time is shared in the
 * room metadata as "startAt": the master writes ServerTime plus StartDelay once everyone is ready,
 * and other clients pick up any non-zero value. Once TimeLeft reaches zero, StartRace clears
 * startAt. LapCheck lap events pass through LapTime, which raises OnPlayerFinished on the final
 * lap. The race ends when all players have finished, or in multiplayer FinishTimeLimit seconds
 * after the first finisher. OnDestroy applies rank penalties, picks a menu popup and disconnects.
 */
using VallaNex;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;

public class Race : MonoBehaviour
{
	public enum State
	{
		WAITING,
		STARTING,
		STARTED,
		FINISHED}

	;

	public static Race Instance { get; private set; }

	public static event Action<ArcadeCarController, float> OnPlayerFinished;
	public static event Action OnResetGame;
	public static event Action OnRaceStart;
	public static event Action OnRaceEnd;
	public static event Action<float> OnCountdownStart;  // The float argument is the countdown time in seconds

	public int StartDelay = 5;
	public float FinishTimeLimit = 30f;		// When a player finishes, wait this many seconds for the other player to finish, then the race ends

	public State RaceState { get; private set; }
	public float Timer { get; private set; }
	/// <summary>
	/// Reads 0 when there is no room or key; the setter assumes a room exists. A value of 0 means
	/// no start is scheduled.
	/// </summary>
	public decimal startAt
	{
		get
		{
			if (GameRoom.CurrentRoom == null)
			{
				return 0;
			}

			return (decimal) GameRoom.CurrentRoom.Metadata.GetDouble("startAt", 0);
		}
		set
		{
			GameRoom.CurrentRoom.SetMetadataItem("startAt", (double) value);
		}
	}
	/// <summary>
	/// Advances once per FixedUpdate while STARTED; ushort arithmetic wraps it to 0 after 65535.
	/// </summary>
	public ushort FrameNumber { get; private set; }				// Used to sync up server and client
	public decimal RaceStartedAt { get; private set; }				// The time that the race will begin (at the client)
	/// <summary>
	/// Latches the first finish, so Timer resets only once and then measures toward
	/// FinishTimeLimit.
	/// </summary>
	private bool anyoneFinished;

	private void Awake()
	{
		Instance = this;
		Timer = 0f;
		RaceState = State.WAITING;
		LapCheck.OnFinishedLap += OnFinishedLap;
		MultiplayerHelper.OnDisconnected += OnDisconnected;
		TutorialController.OnTutorialClose += OnTutorialClose;
	}

	private void OnDestroy()
	{
		LapCheck.OnFinishedLap -= OnFinishedLap;
		MultiplayerHelper.OnDisconnected -= OnDisconnected;
		TutorialController.OnTutorialClose -= OnTutorialClose;

		// A ranked game left before its rank arrived costs rank only above league 1 with no free
		// disconnects left. The penalty comes from cloud prefs (default -30), floored at 0, so
		// rank 20 becomes 0. The RANK_PENALTY popup is set even when nothing is deducted.
		if (GameManager.Instance.Settings.IsMultiplayer)
		{
			if (RankSystem.Instance.IsRankedGame)
			{
				if (!RankSystem.Instance.RankReceived)
				{
					if (LeagueManager.Instance.GetCurrentLeague().leagueNumber > 1 &&
						EconomyHelper.GetFreeDisconnects().getValue() <= 0)
					{
						int matchmakingPenalty = (int) CloudPlayerPrefs.SharedInstance.GetInt("matchmakingPenalty", -30);
						Profile profile = Profile.GetProfile();
						int newRank = Math.Max(0, profile.root.GetInt("rank", 0) + matchmakingPenalty);
						profile.root["rank"] = newRank;
						MyPlayer.Me.Rank = newRank;
						DailyChallengeHelper.Instance.OnRankUpdate(matchmakingPenalty);
					}
					MenuStateController.popupType = MenuStateController.MenuPopup.RANK_PENALTY;
				}
			}
			else if (!RankSystem.Instance.IsRankedGame && RaceState != State.FINISHED)
			{
				MenuStateController.popupType = MenuStateController.MenuPopup.DISCONNECT;
			}
		}

		MultiplayerHelper.RemoveBots();
		MultiplayerHelper.ClearMetadata();

		// The connection is kept only for a finished multiplayer custom race; every other case
		// leaves the chat room and disconnects.
		if (!GameManager.GlobalSettings.IsMultiplayer ||
			GameManager.Instance.Settings.raceType != GameManager.RaceType.CUSTOMRACE ||
			RaceState != State.FINISHED)
		{
			if (GameRoom.CurrentRoom != null)
			{
				ChatClient.Instance.LeaveRoom(GameRoom.CurrentRoom.ID);
			}
			MultiplayerHelper.Disconnect();
			if (GameManager.Instance.Settings.raceType == GameManager.RaceType.CUSTOMRACE)
			{
				MenuStateController.MenuRoot = MenuStateController.multiPlayer;
			}
		}
	}

	private void OnTutorialClose()
	{
		if (!GameManager.GlobalSettings.IsMultiplayer)
		{
			// In single-player, the countdown target is set once the tutorial is closed.
			RaceStartedAt = MultiplayerHelper.ServerTime + StartDelay;
		}
	}

	private void OnDisconnected()
	{
		Debug.Log("race disconnect");
		if (GameManager.Instance.Settings.IsMultiplayer)
		{
			// Returns to the main menu unless this is a ranked game whose rank was already
			// received.
			if (!RankSystem.Instance.IsRankedGame || !RankSystem.Instance.RankReceived)
			{
				SceneManager.LoadScene(Singleton.mainmenuScene);
			}
		}
	}

	private void FixedUpdate()
	{
		if (RaceState == State.STARTED)
		{
			FrameNumber++;
		}
	}


	private void StartAt(decimal time)
	{
		// Only the first call while WAITING starts the countdown; ResetGame sets WAITING before
		// calling so its restart passes.
		if (RaceState == State.WAITING)
		{
			if (MyPlayer.Me.IsMaster)
			{
				// Only the master writes the shared value. Others pass in the value they read, so
				// RaceStartedAt matches on all clients.
				startAt = time;
			}
			RaceState = State.STARTING;
			Timer = 0f;
			RaceStartedAt = startAt;
			if (OnCountdownStart != null)
			{
				OnCountdownStart(TimeLeft());
			}
			Debug.Log("Start race @ " + startAt.ToString());
		}
	}

	private void Update()
	{
		if (GameRoom.CurrentRoom == null)
		{
			return;
		}

		// While a single-player game is paused with timeScale 0, startAt moves forward by real
		// time, so the countdown does not run down during the pause.
		if (!GameManager.Instance.Settings.IsMultiplayer && Time.timeScale == 0)
		{
			startAt += (decimal) Time.unscaledDeltaTime;
		}

		Timer += Time.deltaTime;

		if (RaceState == State.WAITING)
		{
			if (MyPlayer.Me.IsMaster)
			{
				if (GameRoom.CurrentRoom.IsAllReady)
				{
					// E.g. ServerTime 100.0 and StartDelay 5 give startAt 105; the race starts
					// when ServerTime reaches 105.
					StartAt(MultiplayerHelper.ServerTime + StartDelay);
				}
			}
			else if (startAt > 0)
			{
				StartAt(startAt);
			}
		}
		else if (RaceState == State.STARTING && TimeLeft() <= 0)
		{
			StartRace();
		}
		else if (RaceState == State.STARTED && !GameManager.Instance.Settings.GhostViewMode)
		{
			if (!anyoneFinished && GameRoom.CurrentRoom.AnyPlayerFinished)
			{
				anyoneFinished = true;
				Timer = 0;
			}
			// Single-player waits until everyone has finished; multiplayer also ends once Timer,
			// reset at the first finish, reaches FinishTimeLimit.
			if (GameRoom.CurrentRoom.IsAllFinished() || (GameRoom.CurrentRoom.AnyPlayerFinished && Timer >= FinishTimeLimit && GameManager.GlobalSettings.IsMultiplayer))
			{
				Debug.Log("Finish race: All finished: " + GameRoom.CurrentRoom.IsAllFinished() + ", Timer: " + Timer.ToString("0.00"));
				FinishRace();
			}
			else if (RankSystem.Instance.IsRankedGame && !MultiplayerHelper.IsInRoom && MyPlayer.Me.IsFinished)
			{
				// In a ranked game, a local player who has finished but is out of the room ends
				// the race without waiting.
				Debug.Log("Finish race: Player finished: " + MyPlayer.Me.IsFinished + ", connected: " + MultiplayerHelper.IsInRoom);
				FinishRace();
			}
		}
	}

	private void OnFinishedLap(LapCheck lapcheck)
	{
		Debug.Log("Lap " + lapcheck.CurrentLap + " for " + lapcheck.car.name + " = " + lapcheck.TotalTime);
		// Skips laps after the race is over, the local player's laps after finishing, and laps
		// beyond LapCount.
		if (RaceState == State.FINISHED ||
			(lapcheck.car.IsPlayer() && MyPlayer.Me.IsFinished) ||
			lapcheck.CurrentLap > GameManager.Instance.Settings.LapCount)	// The AI could be lapping the player
		{
			return;
		}

		LapTime(lapcheck.car, lapcheck.TotalTime, lapcheck.CurrentLap);
	}

	public void LapTime(ArcadeCarController car, float totalTime, int lap)
	{
		if (car == null)
		{
			Debug.LogError("Trying to add laptime to null car");
			return;
		}

		Debug.Log("Total time (lap: " + lap + ") for " + car.GetUsername() + " (" + car.name + "): " + totalTime.ToString("0.00"));
		// Reaching LapCount means the car has finished.
		if (lap >= GameManager.Instance.Settings.LapCount)
		{
			if (OnPlayerFinished != null)
			{
				OnPlayerFinished(car, totalTime);
			}
		}
	}

	// Re-start practice race
	public void ResetGame()
	{
		// Restarting is only for single-player races.
		if (GameManager.Instance.Settings.IsMultiplayer)
		{
			return;
		}

		if (OnResetGame != null)
		{
			OnResetGame();
		}
		// Listeners reset first; the state then returns to WAITING so StartAt's guard lets the new
		// countdown begin.
		FrameNumber = 0;
		RaceState = State.WAITING;
		Timer = 0f;
		StartAt(MultiplayerHelper.ServerTime + StartDelay);
	}

	public void StartRace()
	{
		Timer = 0f;
		RaceState = State.STARTED;
		if (MyPlayer.Me.IsMaster)
		{
			// Clearing the shared start means a non-master back in WAITING sees no scheduled
			// start.
			startAt = 0;
		}

		if (OnRaceStart != null)
		{
			OnRaceStart();
		}
	}

	public void FinishRace()
	{
		// The STARTED check means repeated calls from Update end the race and raise OnRaceEnd only
		// once.
		if (RaceState == State.STARTED)
		{
			RaceState = State.FINISHED;
			Timer = 0f;
			FinishCareerRace();

			if (OnRaceEnd != null)
			{
				OnRaceEnd();
			}
		}
	}

	public void FinishCareerRace()
	{
		if (GameManager.currentCupTrack != null)
		{
			// Placement is zero-based, so first place is reported as 1.
			int placement = MyPlayer.Me.Placement + 1;
			int trophyIndex = 0;
			if (GameManager.GlobalSettings.Ghosts != null)
			{
				for (int i = 0; i < GameManager.GlobalSettings.Ghosts.Length; i++)
				{
					// Counts the ghosts beaten: ghost times 60, 50 and 40 with a total of 45 give
					// trophyIndex 2.
					if (MyPlayer.Me.TotalTime < GameManager.GlobalSettings.Ghosts[i].time)
					{
						trophyIndex++;
					}
				}
			}
			CareerMenuController.CompleteTrack(GameManager.currentCupTrack, placement, trophyIndex);
		}
	}

	public float TimeLeft()
	{
		// Positive during the countdown and negative after the start time.
		return (float) (startAt - MultiplayerHelper.ServerTime);
	}
}
