using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Time trials: the ghost from the server, the recorded run posted with its record flags, the score
/// queued while the backend is down, leaderboard ghosts raced or watched, and the leaderboard lists.
/// </summary>
public class TimeTrialTests
{
    [Fact]
    public void TimeTrialRacesTheServersGhostAndPostsTheRecordedRunWithItsRecordFlags()
    {
        using (var backend = Races.World())
        {
            Player me = Ghosts.InCountry(backend, "FI");
            Ghosts.Rival(backend, "Fast", "SE", "1.Mini", 50f);        // the world record, in another car
            Ghosts.Rival(backend, "Local", me.Country, "2.Datsun", 75f); // the ghost to race
            var menu = TestWorld.MainMenu();
            TestWorld.Open(menu.bottomBar, "SINGLE", MenuState.SINGLE);
            TestWorld.Open(menu.singleMenu, "OnTimeTrialButton", MenuState.TIME_TRIAL);
            TestWorld.Tap(menu.timeTrial, "OnStartRaceButton");
            Races.Enter("Jungle_speedway");
            Assert.Equal("Local", GameManager.GlobalSettings.Ghost.player);
            var ghost = GameManager.Instance.GetGhost();
            Assert.Equal(GhostRecorder.GhostMode.Playback, ghost.ghost.mode);
            Assert.True(ghost.gameObject.activeSelf);  // loaded: a ghost that fails to load is hidden
            var player = GameManager.Instance.PlayerCar;
            Assert.Equal(GhostRecorder.GhostMode.Record, player.ghost.mode);

            Races.Drive(player, 3, 20f);
            Assert.True(EngineLoop.RunUntil(() => RankSystem.Instance.HighscorePosted, 5));
            Assert.False(RankSystem.Instance.IsNewWorldRecord);
            Assert.True(RankSystem.Instance.IsNewLocalRecord);
            Assert.Equal(MyPlayer.Me.TotalTime, HighscoreHelper.GetBestTime("Jungle_speedway"));
            Score mine = backend.State.Scores.Single(s => s.PlayerId == me.Id);
            Assert.Equal(MyPlayer.Me.TotalTime, mine.Time, 0.001);
            int offset = 0;
            var run = GhostRecorder.GetPositions(Convert.FromBase64String((string)mine.Metadata["ghost"]), ref offset);
            Assert.InRange(run.Count, 2900, 4000);  // a sample every physics step of the 60 s and more
            Races.Wait(3f);
            Assert.Equal("NEW_LOCAL_RECORD", Races.Intro().personalBest.text);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void AScorePostedWithTheBackendDownIsQueuedAndPostedAtTheNextLogin()
    {
        string state = Path.GetTempFileName();
        File.Delete(state);
        var backend = InitScene.StartBackend(0, state);
        int port = new Uri(backend.Url).Port;
        string data = TestWorld.Reset();
        Scenes.Start(backend.Url);
        Assert.True(EngineLoop.RunUntil(() => AccountHelper.AccountsFetchSuccess, 20));
        backend.Dispose();

        var meta = new SimpleJson.JsonObject { ["car"] = "2.Datsun", ["skin"] = "default" };
        Backend.JsonResponse answer = null;
        HighscoreHelper.PostScore(new HighscoreHelper.PostScoreCacheItem("Jungle_speedway", 61.5f, meta, "2.Datsun"), true, r => answer = r);
        Assert.True(EngineLoop.RunUntil(() => answer != null, 10));
        Assert.False(answer.success);
        Assert.Single(HighscoreHelper.GetPostScoreCache());
        Assert.Equal(61.5f, HighscoreHelper.GetBestTime("Jungle_speedway"));
        EngineLoop.ApplicationPause(true);  // the player leaves; the save is written

        using (var again = new BackendServer(port, state))
        {
            again.Start();
            TestWorld.Reset("init", data);
            Scenes.Start(again.Url);
            Assert.True(EngineLoop.RunUntil(() => again.State.Scores.Count == 1 && HighscoreHelper.GetPostScoreCache().Count == 0, 20));
            Assert.Equal(61.5, again.State.Scores[0].Time, 3);
        }
    }

    [Fact]
    public void ALeaderboardGhostIsWatchedToItsEndThenRaced()
    {
        using (var backend = Races.World())
        {
            Ghosts.Rival(backend, "Rival", "FI", "2.Datsun", 70f, samples: 150);
            var board = Leaderboard();
            Assert.Equal(new[] { "1. Rival" }, Rows(board));
            TestWorld.Tap(board.itemRoot.GetComponentInChildren<Button>());
            var popup = PopupController.Instance.timeTrialRoot.GetComponent<TimeTrialPopupHelper>();
            Assert.True(popup.gameObject.activeSelf);

            TestWorld.Tap(popup, "OnWatchButton");
            Races.Enter("Jungle_speedway");
            Assert.Equal(GameManager.RaceType.VIEW_GHOST, GameManager.Instance.Settings.raceType);
            Assert.Null(GameManager.Instance.PlayerCar);
            Assert.Equal(150, GameManager.Instance.GetGhost().ghost.positionData.Count);
            Races.Wait(6f);  // 3 s of samples, then back to the menu
            Assert.Equal(Singleton.mainmenuScene, SceneManager.GetActiveScene().name);
            // A race off the career cup may roll a bonus chest: the menu shows it first, and the player taps it through.
            if (TestWorld.Me(backend).Chests.Any(c => c.Source == "bonus"))
            {
                var chest = MenuStateController.Instance.rewardsController.chestController;
                Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10), "the bonus chest was not shown");
                TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
                RewardsTests.TapThrough(chest);
            }

            // Back on the leaderboard, the row again, and race the ghost, loaded now.
            board = MenuStateController.Instance.leaderboards.GetComponent<LeaderboardController>();
            Assert.Equal(new[] { "1. Rival" }, Rows(board));
            TestWorld.Tap(board.itemRoot.GetComponentInChildren<Button>());
            TestWorld.Tap(popup, "OnRaceButton");
            Races.Enter("Jungle_speedway");
            Assert.Equal(GameManager.RaceType.TIMETRIAL, GameManager.Instance.Settings.raceType);
            Assert.Equal("Rival", GameManager.Instance.ghostData.player);
            Assert.NotNull(GameManager.Instance.PlayerCar);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void LeaderboardListsByCarCountryAndFriendsAndKeepsAnAnswerForAMinute()
    {
        using (var backend = Races.World())
        {
            Player me = Ghosts.InCountry(backend, "FI");
            Ghosts.Rival(backend, "Ana", me.Country, "2.Datsun", 70f).Social = "g-ana";
            Ghosts.Rival(backend, "Bo", "SE", "2.Datsun", 65f);
            Ghosts.Rival(backend, "Cy", me.Country, "1.Mini", 60f);
            me.Friends.Add("g-ana");
            var board = Leaderboard();
            Assert.Equal(new[] { "1. Bo", "2. Ana" }, Rows(board));  // the player's car only, everyone
            TestWorld.Pick(board.dropDownFilter, "LOCAL");
            TestWorld.Tap(board.topBar.gameObject, "Tab1");  // before the local answer is in: only the latest list shows
            Assert.Equal(new[] { "1. Cy", "2. Ana" }, Rows(board));
            TestWorld.Pick(board.dropDownFilter, "GLOBAL");

            TestWorld.Tap(board.topBar.gameObject, "Tab1");
            Assert.Equal(new[] { "1. Cy", "2. Bo", "3. Ana" }, Rows(board));
            TestWorld.Pick(board.dropDownFilter, "LOCAL");
            Assert.Equal(new[] { "1. Cy", "2. Ana" }, Rows(board));
            TestWorld.Pick(board.dropDownFilter, "FRIENDS");
            Assert.Equal(new[] { "1. Ana" }, Rows(board));

            Ghosts.Rival(backend, "Dee", me.Country, "2.Datsun", 55f);
            TestWorld.Pick(board.dropDownFilter, "LOCAL");
            Assert.Equal(new[] { "1. Cy", "2. Ana" }, Rows(board));  // answered from the cache
            EngineLoop.PassRealTime(61f);
            TestWorld.Pick(board.dropDownFilter, "LOCAL");
            Assert.Equal(new[] { "1. Dee", "2. Cy", "3. Ana" }, Rows(board));
            Assert.Equal("LOCAL", (string)CloudPlayerPrefs.Instance.GetString("timeTrialFilter"));
            Assert.Equal(0, PlayerPrefs.GetInt("myCarOnlyLeaderboards"));
            Races.AssertNoExceptions();
        }
    }

    /// <summary>The main menu's leaderboard, opened from the time trial screen.</summary>
    static LeaderboardController Leaderboard()
    {
        var menu = TestWorld.MainMenu();
        TestWorld.Open(menu.bottomBar, "SINGLE", MenuState.SINGLE);
        TestWorld.Open(menu.singleMenu, "OnTimeTrialButton", MenuState.TIME_TRIAL);
        TestWorld.Open(menu.timeTrial, "OnLeaderboardButton", MenuState.LEADERBOARDS);
        return menu.leaderboards.GetComponent<LeaderboardController>();
    }

    /// <summary>The rows the board shows once its answer is in.</summary>
    static string[] Rows(LeaderboardController board)
    {
        Assert.True(EngineLoop.RunUntil(() => !board.loadingIcon.activeSelf, 5));
        EngineLoop.Frame();
        return board.itemRoot.GetComponentsInChildren<LeaderboardItem>().Select(r => r.nameText.text).ToArray();
    }
}

/// <summary>Ghost data as the game writes it: samples of a car's pose, and scores other players posted with them.</summary>
static class Ghosts
{
    /// <summary>A recording of the given number of samples (GhostRecorder.GetBytes' layout), the car standing still.</summary>
    public static string Recording(int samples)
    {
        var bytes = new List<byte>(BitConverter.GetBytes(samples));
        for (int i = 0; i < samples; i++)
        {
            bytes.AddRange(MultiplayerCar.CompressedVector.Serialize(Vector3.zero));
            bytes.AddRange(Utils.IntToBytes(MultiplayerCar.SerializeRotation(Vector3.zero, false, false)));
        }
        return Convert.ToBase64String(bytes.ToArray());
    }

    /// <summary>The metadata a run is posted with (ArcadeCarController.GetMetadata).</summary>
    public static SimpleJson.JsonObject Metadata(string car, int samples, float frameTime)
    {
        return new SimpleJson.JsonObject {
            ["car"] = car, ["skin"] = "default", ["ghost"] = Recording(samples), ["fixedFrameTime"] = frameTime,
            ["upgrades"] = Convert.ToBase64String(CarProperties.Values.Serialize(new CarProperties.Values())),
        };
    }

    /// <summary>A crown ghost bundled with a career track: a run saved as the score cache saves it.</summary>
    public static TextAsset Crown(string track, float time)
    {
        return new TextAsset(new HighscoreHelper.PostScoreCacheItem(track, time, Metadata("1.Mini", 20, 0.08f), "1.Mini").Serialize());
    }

    /// <summary>The server places the player in a country; the game reads it at its next login refresh.</summary>
    public static Player InCountry(BackendServer backend, string country)
    {
        Player me = TestWorld.Me(backend);
        // Again while a profile upload of the login chain, still on its way, puts back the old one.
        for (int i = 0; i < 10 && Profile.GetProfile().root.GetString("country", "") != country; i++)
        {
            me.Country = country;
            TestWorld.Refresh();
        }
        Assert.Equal(country, Profile.GetProfile().root.GetString("country", ""));
        return me;
    }

    /// <summary>Another player, who posted a time on Jungle_speedway with a car.</summary>
    public static Player Rival(BackendServer backend, string name, string country, string car, float time, int samples = 200)
    {
        var p = new Player { Id = backend.State.NextPlayerId++, Device = "device-" + name, Username = name, Country = country };
        backend.State.Players[p.Device] = p;
        var meta = JsonNode.Parse(Metadata(car, samples, 0.02f).ToString()).AsObject();
        backend.State.Scores.Add(new Score { Id = backend.State.NextScoreId++, PlayerId = p.Id, Board = "Jungle_speedway", Car = car, Skin = "default", Time = time, Metadata = meta });
        return p;
    }
}
