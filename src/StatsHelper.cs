/*
 * Records player statistics from game events into the profile and cloud prefs. Only the first
 * instance becomes Instance and subscribes to the race end, garage close and rank update events.
 * OnDestroy removes the handlers for any instance, which has no effect for an instance that never
 * added them.
 */
using UnityEngine;

public class StatsHelper : MonoBehaviour {

    public static StatsHelper Instance;

    void Awake() {
        if (Instance == null) {
            Instance = this;
            Race.OnRaceEnd += OnRaceEnd;
            GarageController.OnGarageClosed += OnGarageClosed;
            RankSystem.OnRankUpdate += OnRankUpdate;
        }
    }

    void OnRankUpdate(int deltaRank) {
        // Placement 0 is first place. Each rank update with the local player first adds one to
        // wins.
        if (MyPlayer.Me.Placement == 0) {
            Profile profile = Profile.GetProfile();
            profile.root["wins"] = profile.root.GetInt("wins", 0) + 1;
        }
    }

    void OnGarageClosed() {
        StoredCar selCar = CarManager.Instance.GetSelectedCar();
        ProfileHelper.SetObject("car", selCar.prefabName);
        ProfileHelper.SetObject("skin", selCar.GetSelectedSkin().uniqueID);
        ProfileHelper.SetObject("unlockedCarCount", CarManager.Instance.GetUnlockedCarCount());
        ProfileHelper.Upload();
    }

    void OnDestroy() {
        Race.OnRaceEnd -= OnRaceEnd;
        GarageController.OnGarageClosed -= OnGarageClosed;
        RankSystem.OnRankUpdate -= OnRankUpdate;
    }

    void OnRaceEnd() {
        string carname = GameManager.Instance.Settings.CarName;

        // Uses seconds since the scene loaded, truncated: a 95.7 s race adds 95 to timePlayed,
        // while the per-car time keeps the fraction. A car win counts only in a room with more
        // than one player.
        int time = Profile.GetProfile().profile.GetInt("timePlayed", 0) + (int)Time.timeSinceLevelLoad;
        ProfileHelper.SetObject("timePlayed", time);

        RecordCarTime(carname, Time.timeSinceLevelLoad);
        if (MyPlayer.Me.Placement == 0 && GameRoom.CurrentRoom.PlayerCount > 1)
            RecordCarWin(carname);

        ProfileHelper.Upload();
    }

    public static void RecordCarTime(string car, float time) { CloudPlayerPrefs.Instance.ChangeFloat("stats_car_time_" + car, time); }
    public static float GetCarTime(string car) { return CloudPlayerPrefs.Instance.GetFloat("stats_car_time_" + car); }

    public static void RecordCarWin(string car) { CloudPlayerPrefs.Instance.ChangeInt("stats_car_wins_" + car, 1); }
    public static int GetCarWins(string car) { return CloudPlayerPrefs.Instance.GetInt("stats_car_wins_" + car); }
}
