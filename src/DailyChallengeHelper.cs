/*
 * Keeps the current daily challenge fetched from the backend and enforces it during races. A fetch
 * starts after a successful login, fills the challenge properties and raises OnFetchCompleted; it
 * runs again when the time window runs out in the menu or when the player's rank crosses a
 * configured limit. During a race, Update finishes the race once the player's total time reaches
 * TargetTime, and OnPlayerFinished reports any finish at or under the target to the economy.
 */
using UnityEngine;
using SimpleJson;
using System;
using VallaNex;

public class DailyChallengeHelper : MonoBehaviour {
	public static DailyChallengeHelper Instance;
	public static event Action OnFetchCompleted;
	/// <summary>
	/// Stops overlapping requests. It is cleared first thing in the response callback so that a
	/// retry can start.
	/// </summary>
	bool isFetching = false;
	public bool FetchCompleted { get; private set; }
	public bool IsDailyChallenge {
		get {
			return GameManager.Instance.Settings.raceType == GameManager.RaceType.DAILYCHALLENGE;
		}
	}

	public int ID { get; private set; }
	public string CarName { get; private set; }
	public CarProperties.Values CarUpgrades { get; private set; }
	public string LevelName { get; private set; }
	public int Laps { get; private set; }
	public float TargetTime { get; private set; }
	public DateTime EndsOn { get; private set; }

	public bool HasCompleted { get; private set; }



	/// <summary>
	/// Goes negative once EndsOn has passed. For example, a timeleft of 3600 gives 3600 right after
	/// the fetch and reaches 0 an hour later, which makes Update fetch again.
	/// </summary>
	public int SecondsLeft {
		get {
			return (int)(EndsOn - DateTime.Now).TotalSeconds;
		}
	}

	void Awake () {
		// Only the first instance becomes Instance and registers for the events.
		if (Instance == null) {
			Instance = this;
			Race.OnPlayerFinished += OnPlayerFinished;
			Backend.OnLogin += OnLogin;
			RankSystem.OnRankUpdate += OnRankUpdate;
		}
	}
	void OnDestroy() {
		Race.OnPlayerFinished -= OnPlayerFinished;
		Backend.OnLogin -= OnLogin;
		RankSystem.OnRankUpdate -= OnRankUpdate;
	}
	void OnLogin (bool success) {
		if (!FetchCompleted && success) {
			Fetch ();
		}
	}
	public void Fetch() {
		Debug.Log("Fetch daily challenge");
		if (!isFetching) {
			isFetching = true;
			Debug.Log ("Fetching daily challenge");
			Backend.Instance.GetDailyChallenge ((Backend.JsonResponse json) => {
				isFetching = false;
				if (json.success) {
					FetchCompleted = true;
					var challenge = json.json.GetJson ("challenge");
					var carjson = challenge.GetJson("car");
					ID = challenge.GetInt("id", 0);
					CarName = carjson.GetString("car", string.Empty);
					CarUpgrades = CarProperties.Values.DeSerialize(Convert.FromBase64String(carjson.GetString("upgrades", string.Empty)));
					LevelName = challenge.GetString("track", string.Empty);
					TargetTime = challenge.GetFloat("timetarget",0);
					Laps = challenge.GetInt("laps",0);
					HasCompleted = challenge.GetBool("isCompleted", false);
					// When the server sends no timeleft, the challenge is treated as lasting one
					// day from now.
					if (challenge.IsNull("timeleft")) {
						EndsOn = DateTime.Now.AddDays(1);
					} else {
						int timeLeft = challenge.GetInt("timeleft", 0);
						EndsOn = DateTime.Now.AddSeconds(timeLeft);
					}
					if (OnFetchCompleted != null) {
						OnFetchCompleted();
					}
				} else if(!Backend.AccountInUse) {
						// A failed request is retried after one second unless Backend.AccountInUse
						// is set.
						Invoke ("Fetch", 1);
				}
			});
		}
	}



	void OnPlayerFinished (ArcadeCarController car, float totalTime) {
		// Only a finish within the target is reported. HasCompleted is not changed here;
		// SetCompleted does that.
		if (IsDailyChallenge && !HasCompleted && totalTime <= TargetTime) {
			EconomyHelper.DailyChallenge(totalTime, (Backend.JsonResponse result) => {
				if (!result.success) {
					Debug.LogError("Daily challenge economy failed");
				}
			});
		}
	}

	public void OpenGame () {
		if (FetchCompleted)
			GameManager.DailyChallenge ();
	}

	// Update is called once per frame
	void Update () {
		if (FetchCompleted) {
			// With no GameManager the menu is showing, so the challenge is refetched after it
			// expires. isFetching keeps this from sending a request every frame while one is
			// pending.
			if (GameManager.Instance == null) {
				// Daily grid
				if (SecondsLeft <= 0) {
					Fetch ();
				}
			} else {
				// In-game
				if (IsDailyChallenge && Race.Instance.RaceState == Race.State.STARTED && IsTimelimitExceeded( GameManager.Instance.PlayerCar )) {
					Race.Instance.FinishRace ();
				}
			}
		}
	
	}

	public bool IsTimelimitExceeded (ArcadeCarController car) {
		return IsDailyChallenge && car.lapCheck.TotalTime >= TargetTime;
	}

	public void SetCompleted(bool completed) {
		HasCompleted = completed;
	}

	public void OnRankUpdate(int delta) {
		// The old rank is rebuilt by undoing delta. With Rank 12 and delta 3, oldRank is 9, so a
		// limit of 10 counts as crossed upward and triggers a fetch; the break means several
		// crossed limits still cause only one fetch.
		var oldRank = MyPlayer.Me.Rank - delta;
		var newRank = MyPlayer.Me.Rank;

		var limits = CloudPlayerPrefs.SharedInstance.GetIntList("dailyChallengeLimits");

		// Go over each limit, to evaluate wether the player just crossed it and needs a new daily challenge
		for(int i = 1; i < limits.Count; ++i) {
			int rankLimit = limits[i];

			if((oldRank < rankLimit && newRank >= rankLimit) || (oldRank >= rankLimit && newRank < rankLimit)) {
				Debug.Log("Fetching new daily challenge because rank changed.");
				// limit changed - we need a new dailyChallenge
				Fetch();
				break;
			}
		}
	}
}
