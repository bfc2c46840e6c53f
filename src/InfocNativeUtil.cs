/*
 * Collects race and matchmaking details into one key/value record and sends it to a static method
 * of an Android Java class whenever a game event reports a result or status. The first instance
 * subscribes to static game events, and each handler sets status fields. UploadData then adds
 * player fields, joins the record as key=value pairs separated by &, passes it to Event and resets
 * every field to its default. Fields set at race start are therefore carried only by the next
 * upload. Pause, resume and quit are also forwarded to the Java class by name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using System.Collections.Generic;
using System.Linq;

public class InfocNativeUtil : MonoBehaviour
{
    public static InfocNativeUtil Instance = null;

    public AndroidJavaObject instance_context;
    public AndroidJavaClass infoc_unity;

    Dictionary<string, object> RaceData = new Dictionary<string, object>();
    bool waitingFailReported = false;

    void Awake()
    {
        // Only the first instance initialises and subscribes; OnDestroy on a later duplicate
        // removes nothing, since each handler is bound to its own instance.
        if (Instance == null) 
		{
			Instance = this;
            InitGame ();
            Race.OnRaceStart += OnRaceStart;
            Race.OnRaceEnd += OnRaceEnd;

            MultiplayerHelper.OnConnectionDropped += OnConnectionFail;
            MultiplayerHelper.OnJoinRoomFailed += OnFailedToConnect;
            RankSystem.OnRankUpdate += OnRankUpdate;
            MatchMakingController.OnLeftMatchmaking += OnLeftMatchmaking;
            PauseMenu.OnExit += OnExitButton;
            PauseMenu.OnRestart += OnRestartButton;

            SetDefaultValues();
        }
    }

    /// <summary>
    /// Runs after every upload, so a report carries defaults for anything not set since the
    /// previous upload.
    /// </summary>
    void SetDefaultValues()
    {
        RaceData["uptime"] = 0;
        RaceData["player_id"] = string.Empty;
        RaceData["player_name"] = string.Empty;
        RaceData["player_level"] = 0;
        RaceData["waiting_status"] = 0;
        RaceData["track"] = string.Empty;
        RaceData["car_name"] = string.Empty;
        RaceData["car_upgradecount"] = 0;
        RaceData["player_amount"] = 0;
        RaceData["race_mode"] = 0;
        RaceData["start_time"] = 0;
        RaceData["waiting_time"] = 0;
        RaceData["race_id"] = string.Empty;
        RaceData["race_status"] = 0;
        RaceData["result_rank"] = 0;
        RaceData["result_time"] = 0;
        RaceData["result_trophy"] = 0;
        RaceData["result_totaltrophy"] = 0;
    }

    void OnDestroy()
    {
        Race.OnRaceStart -= OnRaceStart;
        Race.OnRaceEnd -= OnRaceEnd;

        MultiplayerHelper.OnConnectionDropped -= OnConnectionFail;
        MultiplayerHelper.OnJoinRoomFailed -= OnFailedToConnect;
        RankSystem.OnRankUpdate -= OnRankUpdate;
        MatchMakingController.OnLeftMatchmaking -= OnLeftMatchmaking;
        PauseMenu.OnExit -= OnExitButton;
        PauseMenu.OnRestart -= OnRestartButton;
    }

    void OnRestartButton()
    {
        // A restart is reported as status 5, and only outside multiplayer.
        if (!GameManager.GlobalSettings.IsMultiplayer)
        {
            RaceData["race_status"] = 5;
            UploadData();
        }
    }

    void OnExitButton()
    {
        RaceData["race_status"] = 4;
        UploadData();
    }

    /// <summary>
    /// Formats as minutes:seconds, so 83.5 gives "1:23.5".
    /// </summary>
    string HumanTime(float seconds)
    {
        int min = (int)(seconds / 60f);
        seconds -= min * 60;
        return min + ":" + seconds;
    }

    void SetRaceStats()
    {
        float totalTime = MyPlayer.Me.TotalTime;
        RaceData["race_status"] = 1;
        // Placement counts from zero, so first place reports 1; the time is truncated, so 83.7 s
        // reports 83.
        RaceData["result_rank"] = MyPlayer.Me.Placement + 1;
        RaceData["result_time"] = (int)totalTime;
    }

    void OnRaceEnd()
    {
        // In multiplayer the result is reported by OnRankUpdate instead, which also fills the
        // trophy fields.
        if (!GameManager.GlobalSettings.IsMultiplayer)
        {
            SetRaceStats();
            UploadData();
        }
    }

    void OnRankUpdate(int deltaRank)
    {
        SetRaceStats();
        RaceData["result_trophy"] = deltaRank;
        RaceData["result_totaltrophy"] = MyPlayer.Me.Rank;
        UploadData();
    }

    void OnLeftMatchmaking()
    {
        // A connection failure already reported as status 2 is kept instead of being overwritten
        // by a leave.
        if (!waitingFailReported)
        {
            RaceData["waiting_status"] = 4;
            UploadData();
        }
        waitingFailReported = false;
    }

    void OnFailedToConnect()
    {
        // In the main menu a failure counts against matchmaking and sets the flag that
        // OnLeftMatchmaking checks; elsewhere it marks the race.
        if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            RaceData["waiting_status"] = 2;
            waitingFailReported = true;
        }
        else
        {
            RaceData["race_status"] = 2;
        }
        UploadData();
    }

    void OnConnectionFail()
    {
        if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            RaceData["waiting_status"] = 2;
            waitingFailReported = true;
        }
        else
        {
            RaceData["race_status"] = 2;
        }
        UploadData();
    }

    void SetBasicData()
    {
        RaceData["uptime"] = Utils.Timestamp();
        RaceData["player_id"] = Backend.Instance.myDevice;
        RaceData["player_name"] = Profile.GetProfile().GetUsername();
        RaceData["player_level"] = ExperienceManager.Instance.currentExpLevel.currentLevel;
    }

    void OnRaceStart()
    {
        RaceData["waiting_status"] = 1;
        // Clearing the flag here stops a failure from an earlier matchmaking attempt from
        // suppressing a later leave report.
        waitingFailReported = false;
        RaceData["track"] = LevelManager.Instance.GetLevel(SceneManager.GetActiveScene().name).FriendlyName;
        var car = CarManager.Instance.FindCar(GameManager.GlobalSettings.CarName);
        RaceData["car_name"] = car.carDisplayName;
        // Daily challenges take the upgrade count from the car definition; other modes ask
        // CarManager by car name.
        int upgradeCount = DailyChallengeHelper.Instance.IsDailyChallenge ? car.TotalUpgradeCount : CarManager.Instance.GetTotalUpgradeCount(GameManager.GlobalSettings.CarName);
        RaceData["car_upgradecount"] = upgradeCount;
        RaceData["player_amount"] = GameRoom.CurrentRoom.TotalPlayerCount;
        // Race types not listed leave race_mode at its default of 0.
        switch (GameManager.Instance.Settings.raceType)
        {
            case GameManager.RaceType.RACINGLEAGUE:
                RaceData["race_mode"] = 1;
                break;
            case GameManager.RaceType.DAILYCHALLENGE:
                RaceData["race_mode"] = 5;
                break;
            case GameManager.RaceType.TIMETRIAL:
                RaceData["race_mode"] = 3;
                break;
            case GameManager.RaceType.SINGLERACE:
                RaceData["race_mode"] = 4;
                break;
            case GameManager.RaceType.CUSTOMRACE:
                RaceData["race_mode"] = 2;
                break;
        }

        RaceData["start_time"] = Utils.Timestamp();
        RaceData["waiting_time"] = MatchmakingHelper.Instance.SearchTime;
        RaceData["race_id"] = MatchmakingHelper.Instance.GameId;
    }

    /// <summary>
    /// The name and arguments go to CallStatic unchanged, so eventName must match a static method
    /// of the Java class.
    /// </summary>
    public void Event(string eventName, params object[] args)
    {
        Debug.Log("infoc " + eventName + Utils.GetStringList(args));
        infoc_unity.CallStatic(eventName, args);
    }

    void InitGame()
    {
        Debug.Log("InfoC SDK Init");
        infoc_unity = new AndroidJavaClass("com.cmplay.kinfoc.report.UnityInfocUtil");

        Event("onResume");
    }

    void OnApplicationPause(bool isPause)
    {
        if (isPause)
        {
            Event("onPause");
        }
        else
        {
            Event("onResume");
        }
    }

    void OnApplicationQuit()
    {
        Event("onGameExit");

        bool isMainmenu = SceneManager.GetActiveScene().name == Singleton.mainmenuScene;
        // Quitting in the menu reports waiting status 3 only while matchmaking is in progress;
        // quitting anywhere else reports race status 3.
        if (isMainmenu && MatchmakingHelper.Instance.IsMatchmaking)
        {
            RaceData["waiting_status"] = 3;
            UploadData();
        }
        else if (!isMainmenu)
        {
            RaceData["race_status"] = 3;
            UploadData();
        }
    }

    void UploadData()
    {
        SetBasicData();
        var list = new List<string>();
        foreach (var kvp in RaceData)
        {
            list.Add(kvp.Key + "=" + kvp.Value);
        }

        // instance_context goes first, followed by a fixed string, the joined record and true.
        Event("reportNeituiSdkApp", instance_context, "skidstorm_games_racedata", string.Join("&", list.ToArray()), true);
        SetDefaultValues();
    }
}
