/*
 * Keeps a bot difficulty value, clamped to -1..1 and stored in CloudPlayerPrefs, and adjusts it
 * once per beginner-league race. Awake subscribes to race start and end and to the pause menu's
 * restart and exit events. Race end, restart and exit all call HandleResult, and the flag cleared
 * at race start lets only the first of them change the value. A clear win raises the value in
 * proportion to the winning margin, while a loss lowers it by the time gap or by how much of the
 * race was left.
 */
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public class AdaptiveDifficulty : MonoBehaviour {

	public static AdaptiveDifficulty Instance;

	private bool resultHandled;

	/// <summary>
	/// Difficulty added per second of winning margin: a 4 s margin adds 4 * 0.15 = 0.6.
	/// </summary>
	public float WinTimeScalar = 0.15f;
	public float LoseTimeScalar = 0.25f;
	/// <summary>
	/// Multiplies a race progress fraction (0..1), so a full race of distance can subtract at most
	/// this much.
	/// </summary>
	public float LoseDistanceScalar = 1;

	/// <summary>
	/// Reads default to 0 when the key is missing; writes are clamped, so 0.9 + 0.6 is stored as 1
	/// and later wins change nothing.
	/// </summary>
	public float Difficulty
	{
		get
		{
			return (float)CloudPlayerPrefs.Instance.GetFloat("adaptiveBotDifficulty", 0);
		}
		
		private set
		{
			var newValue = Mathf.Clamp(value, -1, 1);
			CloudPlayerPrefs.Instance.SetFloat("adaptiveBotDifficulty", newValue);
			Debug.Log("Setting AdaptiveDifficulty to " + newValue);
		}
	}
	
	/// <summary>
	/// Only the first instance becomes Instance and subscribes; removing handlers in OnDestroy is
	/// harmless for one that never added them.
	/// </summary>
	void Awake()
	{
		if (Instance == null)
		{
			Instance = this;

			Race.OnRaceStart += OnRaceStart;
			Race.OnRaceEnd += OnRaceEnd;
			PauseMenu.OnRestart += OnRestart;
			PauseMenu.OnExit += OnExit;
			CloudPlayerPrefs.OnLoaded += OnPrefsLoaded;
		}
	}

	void OnDestroy()
	{
		Race.OnRaceStart -= OnRaceStart;
		Race.OnRaceEnd -= OnRaceEnd;
		PauseMenu.OnRestart -= OnRestart;
		PauseMenu.OnExit -= OnExit;
		CloudPlayerPrefs.OnLoaded -= OnPrefsLoaded;
	}

	void OnPrefsLoaded(CloudPlayerPrefs obj)
	{
		if (obj.IsShared)
		{
			this.ParseSharedJson(string.Empty);
		}
	}

	void OnRaceStart()
	{
		resultHandled = false;
	}

	void OnExit()
	{
		HandleResult();
	}

	void OnRestart()
	{
		HandleResult();
	}

	void OnRaceEnd()
	{
		HandleResult();
	}

	/// <summary>
	/// The first three guards return without setting resultHandled, so a later call in the same
	/// race can still adjust the value.
	/// </summary>
	void HandleResult()
	{
		if (GameManager.currentCupTrack == null)
		{
			return;
		}
		if (!LeagueManager.Instance.IsBeginnerLeague())
		{
			return;
		}
		
		if (resultHandled)
		{
			return;
		}

		if (GameRoom.CurrentRoom.AnyPlayerFinished)
		{
			if (MyPlayer.Me.IsFinished)
			{
				var results = ResultsHelper.Instance.GetSortedList();
				var placement = MyPlayer.Me.Placement;
				var time = MyPlayer.Me.TotalTime;
				// The player is compared with the runner-up when first and with results[0]
				// otherwise: finishing 2nd in 62 s behind 58 s gives a gap of 4 and subtracts 4 *
				// 0.25 = 1.0.
				var loserTime = results[placement == 0 ? 1 : 0].TotalTime;
				var timeDifference = Mathf.Abs(loserTime - time);
				if (placement == 0)
				{
					// Wins by one second or less leave the difficulty unchanged.
					if (timeDifference > 1)
					{
						Difficulty += timeDifference * WinTimeScalar;
					}
					else
					{
						Debug.Log("Not adjusting bot difficulty after win because timeDiff = " + timeDifference);
					}
				}
				else
				{
					Difficulty -= timeDifference * LoseTimeScalar;
				}
			}
			else
			{
				// Someone finished but the player did not: the unfinished fraction is subtracted,
				// so 70% done removes 0.3.
				var progress = 1-GameManager.Instance.PlayerCar.GetRaceTotalProgress();
				Difficulty -= progress * LoseDistanceScalar;
			}
		}
		else
		{
			// Nobody finished, so the race was left early. The value is lowered only past 40%
			// progress, when not in position 1, and when Cars[0] is more than 0.3 ahead: 0.5
			// against 0.9 subtracts 0.4.
			var progress = GameManager.Instance.PlayerCar.GetRaceTotalProgress();
			if (progress > 0.4)
			{
				if (GameManager.Instance.GetPosition(GameManager.Instance.PlayerCar) > 1)
				{
					var progressDifference = GameManager.Instance.Cars [0].GetRaceTotalProgress() - progress;
					if (progressDifference > 0.3)
					{
						Difficulty -= progressDifference * LoseDistanceScalar;
					}
					else
					{
						Debug.Log("Not adjusting bot difficulty because first car not too far");
					}
				}
				else
				{
					Debug.Log("Not adjusting bot difficulty because nobody finished");
				}
			}
		}
		// Set after every branch that passed the guards, including those that only logged, so the
		// next exit, restart or end is ignored.
		resultHandled = true;
	}
}
