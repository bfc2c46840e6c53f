/*
 * Handles the end of a race for the local player. In league races it asks the backend to end the
 * ranked game and, once results are done, applies the returned rank changes to the listed players
 * and the local profile. In three-lap time trials it posts a highscore and flags new world or
 * local records. Awake subscribes to Race.OnPlayerFinished, and Update polls room results and a
 * timer that confirms placement after the finish. RankReceived and PlacementReceived latch, so
 * rank and placement are applied once, and the static events notify listeners.
 */
using SimpleJson;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RankSystem : MonoBehaviour {
    public static RankSystem Instance;

    public static event Action<int> OnRankUpdate;

    /// <summary>
    /// Seconds waited since the finish. It is reset when the timer fires, when EndGame's reply
    /// arrives, and on the local player's own finish in a ranked game.
    /// </summary>
    private float WaitedForRank;
    /// <summary>
    /// After 2.5 s of waiting, Update confirms placement and, for a ranked game still without a
    /// rank, sends EndGame again.
    /// </summary>
    private float WaitForRankTime = 2.5f;
    private float WaitForPlacementTime = 4f;

    public bool RankReceived { get; private set; }
    /// <summary>
    /// Latch, so OnPlacementConfirmed fires at most once per instance.
    /// </summary>
    public bool PlacementReceived;

    public bool IsNewWorldRecord { get; private set; }
    public bool IsNewLocalRecord { get; private set; }

    public bool HighscorePosted { get; private set; }

    public float TotalTime { get; private set; }

    public bool IsScorePosted { get; private set; }

    /// <summary>
    /// True only for RACINGLEAGUE races. The rank request and result paths check this.
    /// </summary>
    public bool IsRankedGame {
        get {
            if(GameManager.Instance.Settings.raceType == GameManager.RaceType.RACINGLEAGUE) {
                return true;
            } else {
                return false;
            }
        }
    }

    private void Awake() {
        // Unlike the other singletons here, this one is overwritten on every Awake, so the most
        // recent instance is used.
        Instance = this;
        Race.OnPlayerFinished += OnPlayerFinished;
    }

    private void OnDestroy() {
        Race.OnPlayerFinished -= OnPlayerFinished;
    }

    void Update() {
        if(GameRoom.CurrentRoom == null) {
            return;
        }

        // Results stored on the room, which the master sets in HandleJson, are read each frame
        // until this client has its rank.
        if(IsRankedGame && !RankReceived && GameRoom.CurrentRoom.HasResults) {    //rank update is handled separately for master and non-master
            JsonObject result = GameRoom.CurrentRoom.Results;
            if(result != null) {
                HandleJson(result);
            }
        }

        // The timer runs once the local player or the race is finished. Each time it reaches 2.5 s
        // it resets, so a ranked game without a rank resends EndGame every 2.5 s, while placement
        // is confirmed only the first time.
        if(MyPlayer.Me.IsFinished || Race.Instance.RaceState == Race.State.FINISHED) {
            WaitedForRank += Time.deltaTime;
            if(WaitedForRank >= WaitForRankTime) {
                ReceivePlacement(MyPlayer.Me.Placement);
                WaitedForRank = 0;
                if(IsRankedGame && !RankReceived) {
                    EndGame();
                }
            }
        }
    }

    /// <summary>
    /// Parses a raw response and passes it to HandleJson. Parse or handling errors are logged
    /// together with the raw text instead of being thrown.
    /// </summary>
    void HandleJsonString(string response) {
        try {
            JsonObject json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(response);
            HandleJson(json);
        } catch(Exception e) {
            Debug.LogError(e.Message);
            Debug.LogError(response);
        }
    }

    /// <summary>
    /// Expects a status field and a data array whose entries carry deltaRank, rank, time and a
    /// device or numeric id. Entries are applied only when status is "done". Because i counts every
    /// entry, the local player's placement is their zero-based position in the array.
    /// </summary>
    void HandleJson(JsonObject players) {
        if(!RankReceived) {
            JsonArray playersArray = players.GetArray("data");
            bool finished = players.GetString("status", string.Empty) == "done";

            int i = 0;
            foreach(JsonObject item in playersArray) {
                int score = item.GetInt("deltaRank", 0);
                string deviceId = item.GetString("device", string.Empty);
                float time = item.GetFloat("time", -1f);
                int seconds = item.GetInt("seconds", 0);
                MyPlayer player;

                // Entries without a device id are matched by their numeric id instead.
                if(string.IsNullOrEmpty(deviceId)) {
                    //try using id
                    player = GameRoom.CurrentRoom.FindPlayer(item.GetInt("id", 0));
                } else {
                    player = GameRoom.CurrentRoom.FindPlayer(deviceId);
                }

                var playerRank = item.GetInt("rank", 0);
                if(finished) {
                    bool newPlayer = false;
                    // A listed player not found in the room is added to DisconnectedPlayers and
                    // gets a new results row, so the result table still lists them.
                    if(player == null) {
                        Debug.Log("Creating new disconnected player with data: " + item.ToString());
                        player = new MyPlayer(MyPlayer.Type.ONLINE_PLAYER);
                        player.ID = item.GetInt("id", 0);
                        player.DeviceID = deviceId;
                        GameRoom.CurrentRoom.DisconnectedPlayers.Add(player);
                        newPlayer = true;
                    }

                    string username = Utils.UsernameWithClanTag(item.GetString("username", "Player"), item.GetString("clanTag", string.Empty));

                    player.Username = username;
                    player.TotalTime = time;
                    // The new rank is clamped at zero: rank 10 with deltaRank -15 gives Rank 0,
                    // while DeltaRank stays -15.
                    player.Rank = Math.Max(0, score + playerRank);
                    player.DeltaRank = score;

                    if(newPlayer) {
                        ResultsHelper.Item resultItem = new ResultsHelper.Item(player);
                        resultItem.Rank = player.Rank;
                        resultItem.DeltaRank = player.DeltaRank;
                        resultItem.TotalTime = player.TotalTime;
                        ResultsHelper.Instance.Results.Add(resultItem);
                    } else {
                        ResultsHelper.Item resultItem = ResultsHelper.Instance.Find(player);
                        resultItem.TotalTime = time;
                    }

                    Debug.Log("Rank for " + deviceId + ": " + (score + playerRank) + ", delta: " + score);
                    // Only the entry whose device matches this device updates the profile rank and
                    // confirms placement.
                    if(deviceId == Backend.Instance.myDevice) {
                        //current player
                        Debug.Log("Rank response: " + players.ToString());
                        ReceiveRank(score, i);
                    }
                }
                i++;
            }

            // The master stores the finished results on the room, where the room-results check in
            // Update reads them.
            if(finished && MyPlayer.Me.IsMaster) {
                GameRoom.CurrentRoom.Results = players;
            }
        }
    }

    /// <summary>
    /// Sends the end-game request with this player's time and the bot scores. On failure the timer
    /// is set to 1.5 s, so Update retries about one second later. On success the returned players
    /// object goes through HandleJson.
    /// </summary>
    public void EndGame() {
        if(!RankReceived) {
            Debug.Log("RankSystem: Endgame");
            Backend.Instance.EndRankedGame(MatchmakingHelper.Instance.GameId, TotalTime, delegate (Backend.JsonResponse response) {
                WaitedForRank = 0;
                if(!response.success) {
                    Debug.LogError(response.message);
                    WaitedForRank = Mathf.Max(0, WaitForRankTime - 1f);
                } else {
                    try {
                        JsonObject result = response.json.GetJson("players");
                        HandleJson(result);
                        IsScorePosted = true;
                    } catch(Exception e) {
                        Debug.LogError(e.Message);
                        Debug.LogError(response.json.ToString());
                    }
                }
            }, MultiplayerHelper.GetMultiplayerBotScores());
        }
    }

    /// <summary>
    /// For the local player in a league race the rank request goes out at once, and in a time trial
    /// a score is posted only for three-lap races. When another car finishes in a ranked game while
    /// the local player is unfinished and no score is posted, EndGame is sent as well.
    /// </summary>
    void OnPlayerFinished(ArcadeCarController car, float totalTime) {
        if(car.IsPlayer()) {
            TotalTime = totalTime;
            if(IsRankedGame) {
                WaitedForRank = 0;
                EndGame();
            } else {
                if(GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL) {
                    var meta = car.GetMetadata();
                    var map = SceneManager.GetActiveScene().name;

                    if(GameManager.GlobalSettings.LapCount == 3) {
                        var cachedScore = new HighscoreHelper.PostScoreCacheItem(map, totalTime, meta, GameManager.Instance.Settings.CarName);
                        HighscoreHelper.PostScore(cachedScore, GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL, delegate (Backend.JsonResponse json) {
                            if(json.success) {
                                HighscorePosted = true;
                                JsonObject score = json.json.GetJson("score");
                                // A missing record counts as infinity, so a finite time with no
                                // stored record sets that flag.
                                float worldRecord = score.GetFloat("worldRecord", Mathf.Infinity);
                                if(totalTime < worldRecord)
                                    IsNewWorldRecord = true;

                                float localRecord = score.GetFloat("localRecord", Mathf.Infinity);
                                if(totalTime < localRecord)
                                    IsNewLocalRecord = true;

                                Debug.Log("Current world record: " + worldRecord.ToString("0.000") + ", current local record: " + localRecord.ToString("0.000"));
                                Debug.Log("Successfully posted score: " + cachedScore.Time.ToString("0.000") + ", WR: " + IsNewWorldRecord + ", LR: " + IsNewLocalRecord);
                                if(OnHighscorePosted != null) {
                                    OnHighscorePosted();
                                }
                            }
                        });
                    }
                }
            }
        } else {
            if(IsRankedGame && !MyPlayer.Me.IsFinished && !IsScorePosted) {
                //if player is not finished send end game request
                EndGame();
            }
        }
    }

    /// <summary>
    /// Reads fixedranks[0][0][placement] from the shared RankSystem prefs, so placement 2 with an
    /// inner array [30, 20, 10] returns 10. A missing key, a bad index or a non-integer value is
    /// logged and yields 0.
    /// </summary>
    public int GetBeginnerLeagueDeltaRank(int placement) {
        int result = 0;
        try {
            var json = CloudPlayerPrefs.SharedInstance.GetJson("RankSystem");
            var fixedRanks = json.GetArray("fixedranks");
            JsonArray array = (JsonArray)fixedRanks[0];
            array = (JsonArray)array[0];
            result = int.Parse(array[placement].ToString());
        } catch(Exception e) {
            Debug.LogError(e.Message);
        }

        return result;
    }

    /// <summary>
    /// Adds the delta to the stored profile rank, clamped at zero (rank 5 with score -8 stores 0),
    /// saves it, confirms placement, refreshes economy data and raises OnRankUpdate with the delta.
    /// </summary>
    void ReceiveRank(int score, int placement) {
        if(!RankReceived) {
            RankReceived = true;
            int newRank = Math.Max(0, (int)Profile.GetProfile().root.GetInt("rank", 0) + score);
            ProfileHelper.SetObject("rank", newRank, true);

            ReceivePlacement(placement);

            Backend.Instance.Refresh(delegate (Backend.JsonResponse result) {
                if(!result.success) {
                    Debug.LogError("economy refresh failed");
                }
            });

            if(OnRankUpdate != null) {
                OnRankUpdate(score);
            }
        }
    }

    static Action<Backend.JsonResponse> responseCallback;

    void ReceivePlacement(int placement) {
        if(!PlacementReceived) {
            PlacementReceived = true;
            if(OnPlacementConfirmed != null) {
                // The first argument is true only when a finish time greater than zero was
                // recorded for the local player.
                OnPlacementConfirmed(TotalTime > 0, placement);
            }
        }
    }

    public static event Action<bool, int> OnPlacementConfirmed;
    public static event Action OnHighscorePosted;
}
