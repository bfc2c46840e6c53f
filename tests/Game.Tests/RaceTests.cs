using System;
using System.Collections.Generic;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Offline races from the menus' entries: single race, track select, career, daily
/// challenge, the in-race tutorial and achievements; and the rules they rest on.
/// </summary>
public class RaceTests
{
    [Fact]
    public void SingleRaceWithItsOptionsAgainstBotsPlacesThePlayerByFinishTimeAndStoresTheStats()
    {
        using (var backend = Races.World())
        {
            // The options: two bots of difficulty 0.7 (the sliders' values), back to the race screen.
            var menu = TestWorld.MainMenu();
            Races.SingleRaceScreen(menu);
            TestWorld.Open(menu.singleRace, "OnSettingsButton", MenuState.SINGLE_RACE_OPTIONS);
            var options = menu.singleRaceOptions.GetComponentsInChildren<SliderSelectionController>();
            options.Single(o => o.name == "singleRaceBotCount").slider.value = 2;
            options.Single(o => o.name == "singleRaceDifficulty").slider.value = 0.7f;
            TestWorld.Open(menu.topBarWindow, "Back", MenuState.SINGLE_RACE);
            TestWorld.Tap(menu.singleRace, "OnStartRaceButton");
            Races.Enter("Jungle_speedway");
            var cars = GameManager.Instance.Cars;
            var player = GameManager.Instance.PlayerCar;
            var bots = cars.Where(c => c.IsBot()).ToList();
            Assert.Equal(3, cars.Count);
            Assert.All(bots, b => Assert.Equal(0.7f, b.aiController.difficultySettings.difficulty));

            Races.Drive(bots[0], 3, 20f);  // finishes at 60 s
            Races.Drive(player, 3, 2f);    // finishes at 66 s
            Assert.InRange(MyPlayer.Me.TotalTime, 66f, 76f);
            Assert.Equal(1, MyPlayer.Me.Placement);
            Races.Wait(8f);

            // The bots still driving got times behind the player; the one that finished kept its own.
            Assert.Equal(Race.State.FINISHED, Race.Instance.RaceState);
            Assert.InRange(bots[0].player.TotalTime, 60f, MyPlayer.Me.TotalTime - 6f);
            Assert.All(bots.Skip(1), b => Assert.True(b.player.TotalTime >= MyPlayer.Me.TotalTime));
            Assert.Equal(3, UI.Instance.resultsScreen.Root.GetComponentsInChildren<ResultsItem>().Length);
            Assert.True(CloudPlayerPrefs.Instance.GetFloat("stats_car_time_2.Datsun") > 0);
            Assert.Equal(0, (int)CloudPlayerPrefs.Instance.GetInt("stats_car_wins_2.Datsun"));
            Assert.Equal(0, (int)CloudPlayerPrefs.Instance.GetInt("rewardraceWon"));
            Player stored = TestWorld.Me(backend);
            Assert.True(EngineLoop.RunUntil(() => stored.Profile["timePlayed"] != null, 5));
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void ALapCountsOnlyThroughEveryCheckpointInOrderAndLapsPastTheLastAreIgnored()
    {
        using (Races.World())
        {
            Races.SingleRace(TestWorld.MainMenu());
            Races.Enter("Jungle_speedway");
            var player = GameManager.Instance.PlayerCar;
            var lap = player.lapCheck;

            RaceScene.Pass(player, 0);  // the finish line right after the start counts nothing
            RaceScene.Pass(player, 1);
            RaceScene.Pass(player, 3);  // checkpoint 2 skipped: the car is put back at checkpoint 1
            Assert.Equal(1, lap.CurrentLap);
            Assert.True(player.isSleeping);
            Assert.Equal(SceneReferences.Instance.Checkpoints[1].SpawnPosition, player.transform.position);
            RaceScene.Pass(player, 0);
            Assert.Equal(1, lap.CurrentLap);
            RaceScene.Pass(player, 2);
            RaceScene.Pass(player, 3);
            RaceScene.Pass(player, 0);
            Assert.Equal(2, lap.CurrentLap);
            Assert.False(Races.Intro().finalLap.activeSelf);
            RaceScene.Lap(player);
            Assert.True(Races.Intro().finalLap.activeSelf);  // two of three laps done: the final lap banner

            var bot = GameManager.Instance.Cars.First(c => c.IsBot());
            Races.Drive(bot, 3, 10f);
            float finish = bot.player.TotalTime;
            Races.Drive(bot, 1, 10f);  // a fourth lap is not another finish
            Assert.Equal(finish, bot.player.TotalTime);
            Assert.False(MyPlayer.Me.IsFinished);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void PauseMenuRestartsTheRaceAndExitsToTheMenu()
    {
        using (Races.World())
        {
            Races.SingleRace(TestWorld.MainMenu());
            Races.Enter("Jungle_speedway");
            var player = GameManager.Instance.PlayerCar;
            Races.Drive(player, 1, 5f);
            Assert.Equal(2, player.lapCheck.CurrentLap);

            TestWorld.Tap(UI.Instance.pauseButton.GetComponent<Button>());
            Assert.True(PauseMenu.IsOpen());
            Races.Tap("Restart");
            Assert.False(PauseMenu.IsOpen());
            Assert.Equal(Race.State.STARTING, Race.Instance.RaceState);
            Assert.Equal(1, player.lapCheck.CurrentLap);
            Races.Wait(5.5f);
            Assert.Equal(Race.State.STARTED, Race.Instance.RaceState);

            TestWorld.Tap(UI.Instance.pauseButton.GetComponent<Button>());
            Races.Tap("Exit");
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == Singleton.mainmenuScene, 5));
            Assert.True(Race.Instance == null);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void TrackSelectStoresTheTappedTrackOrARandomPick()
    {
        using (Races.World())
        {
            var menu = TestWorld.MainMenu();
            Races.SingleRaceScreen(menu);
            TestWorld.Open(menu.singleRace, "OnTrackButton", MenuState.TRACK_SELECT);
            var buttons = menu.trackSelect.GetComponent<TrackSelectController>().Selectors.GetComponentsInChildren<Button>();
            Assert.Equal(4, buttons.Length);  // three tracks and the random pick

            TestWorld.Tap(buttons[2]);
            Assert.Equal(2, (int)CloudPlayerPrefs.Instance.GetInt("selected_level"));
            Assert.Equal(0, (int)CloudPlayerPrefs.Instance.GetInt("selected_level_is_random"));
            EngineLoop.RunFrames(30);
            Assert.Equal(MenuState.SINGLE_RACE, menu.GetMenuState());

            TestWorld.Open(menu.singleRace, "OnTrackButton", MenuState.TRACK_SELECT);
            TestWorld.Tap(buttons[3]);
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("selected_level_is_random"));
            Assert.True(LevelManager.Instance.IsSelectedLevelRandom);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void CareerRaceGivesStarsForThePlaceAndTheCrownsBeatenAndReportsThem()
    {
        using (var backend = Races.World())
        {
            var track = LevelManager.Instance.careerCup.tracks[0];
            foreach (float time in new[] { 50f, 90f, 70f }) track.crownGhosts.Add(Ghosts.Crown(track.trackName, time));
            CloudPlayerPrefs.Instance.SetInt("TUTORIAL_1", 1);  // the steering tutorial seen before
            var menu = TestWorld.MainMenu();
            TestWorld.Open(menu.mainMenu, "OnCareerButton", MenuState.CAREER);
            var page = FirstCareerTrack(menu);
            Assert.Equal(Utils.HumanTime(90f, true), page.ghostTimes[0].text);  // slowest crown first

            TestWorld.Tap(page, "OnRaceButton");
            Races.Enter("Jungle_speedway");
            var bots = GameManager.Instance.Cars.Where(c => c.IsBot()).Select(c => c.aiController.difficultySettings);
            Assert.Equal(track.opponents, bots.OrderBy(d => d.difficulty));
            // Each bot drives with the settings of the opponent its car and upgrades came from, whatever the grid order.
            Assert.All(GameManager.Instance.Cars.Where(c => c.IsBot()), c => Assert.Same(track.opponents[c.player.ID - 2], c.aiController.difficultySettings));
            Assert.Equal(3, GameManager.Instance.ghostCars.Count);
            Races.Drive(GameManager.Instance.PlayerCar, 3, 20f);  // 60 s: first, faster than two crowns
            Races.Wait(8f);

            Assert.Equal(Race.State.FINISHED, Race.Instance.RaceState);
            Assert.Equal(0, MyPlayer.Me.Placement);
            Assert.Equal(5, (int)CloudPlayerPrefs.Instance.GetInt("career_track0_stars"));
            Assert.Equal(5, (int)CloudPlayerPrefs.Instance.GetInt("latest_track_stars"));
            Player stored = TestWorld.Me(backend);
            Assert.True(EngineLoop.RunUntil(() => stored.CareerStars.ContainsKey(0), 5));
            Assert.Equal(5, stored.CareerStars[0]);
            // The beginner league's rank change for first place (shared RankSystem.fixedranks).
            Assert.Equal(30, MyPlayer.Me.DeltaRank);
            // Achievements: the win counts, and with no one signed in it is only kept.
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("rewardraceWon"));
            Assert.Empty(Races.Achievements());
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void CareerStarsComeFromThePlacePlusCrownsAndOnlyTheBestIsKept()
    {
        using (var backend = Races.World())
        {
            var track = LevelManager.Instance.careerCup.tracks[0];
            Player stored = TestWorld.Me(backend);
            CareerMenuController.CompleteTrack(track, 4, 0);  // fourth: no stars, nothing to report
            Assert.Equal(0, CareerMenuController.GetTrackStars(0));
            Assert.False(TutorialSceneController.IsTutorialCompleted);
            CareerMenuController.CompleteTrack(track, 2, 1);  // second with one crown: 2 + 1
            Assert.Equal(3, CareerMenuController.GetTrackStars(0));
            Assert.True(TutorialSceneController.IsTutorialCompleted);
            Assert.True(EngineLoop.RunUntil(() => stored.CareerStars.ContainsKey(0) && stored.CareerStars[0] == 3, 5));
            CareerMenuController.CompleteTrack(track, 3, 0);  // third: one star, the best kept
            Assert.Equal(3, CareerMenuController.GetTrackStars(0));
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("latest_track_stars"));
            CareerMenuController.CompleteTrack(track, 1, 3);  // first with all crowns: 3 stars and 3 crowns
            Assert.Equal(3, CareerMenuController.GetTrackStars(0));
            Assert.Equal(3, CareerMenuController.GetTrackCrowns(0));
            Assert.True(EngineLoop.RunUntil(() => stored.CareerStars[0] == 6, 5));
        }
    }

    [Fact]
    public void ANewPlayersPlayStartsTheFirstCareerRaceWithTheSteeringTutorialWhichReturnsToTheCareerWithItsRewards()
    {
        using (Races.World())
        {
            TestWorld.Tap(TestWorld.Splash().playButton);  // a new player: straight into the first career track
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Jungle_speedway", 5));
            Races.Wait(6.5f);  // the intro, then the countdown starts with the tutorial
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("TUTORIAL_1"));
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("TUTORIAL_LEFT", MenuTutorialController.currentID);
            Assert.True(MenuTutorialController.Instance.window.activeSelf);
            Races.Wait(3f);
            Assert.Equal(Race.State.STARTING, Race.Instance.RaceState);  // the countdown waits

            Races.Touch(100f);  // left
            Assert.Equal("TUTORIAL_RIGHT", MenuTutorialController.currentID);
            Races.Touch(Screen.width - 100f);  // right
            Assert.Equal(1f, Time.timeScale);
            Assert.False(MenuTutorialController.Instance.isOpen);
            Races.Wait(5.5f);
            Assert.Equal(Race.State.STARTED, Race.Instance.RaceState);

            Races.Drive(GameManager.Instance.PlayerCar, 3, 20f);
            Races.Wait(8f);
            TestWorld.Tap(UI.Instance.resultsScreen.ContinueButton);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == Singleton.mainmenuScene, 5));
            // The career's chest for the stars, then the XP, then the career.
            var menu = MenuStateController.Instance;
            var chest = menu.rewardsController.chestController;
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10), "no chest shown");
            Assert.Equal("career_sack", chest.chestHelper.Chest.chestSource);
            TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
            RewardsTests.TapThrough(chest);
            Assert.True(EngineLoop.RunUntil(() => menu.GetMenuState() == MenuState.CAREER && menu.careerMenu.activeSelf, 20), "the career did not open");
            Assert.True(menu.uiCamera.enabled);
            Assert.Equal(0, (int)CloudPlayerPrefs.Instance.GetInt("firstRace"));

            EngineLoop.RunFrames(40);  // the career animates in
            FirstCareerTrack(menu);
            Races.Wait(0.5f);
            Assert.Equal("TUTORIAL_GARAGE", MenuTutorialController.currentID);
            Assert.True(MenuTutorialController.Instance.window.activeSelf);
        }
    }

    [Fact]
    public void DailyChallengeRacesTheServersCarTrackAndLapsAndAFinishInTimeIsRewarded()
    {
        using (var backend = Races.World())
        {
            var daily = DailyChallengeHelper.Instance;
            Assert.True(EngineLoop.RunUntil(() => daily.FetchCompleted, 5));
            var menu = TestWorld.MainMenu();
            TestWorld.Open(menu.mainMenu, "OnDailyChallengeButton", MenuState.DAILY_CHALLENGE);
            TestWorld.Tap(menu.dailyChallenge, "StartRaceButton");
            Races.Enter(daily.LevelName);
            var player = GameManager.Instance.PlayerCar;
            Assert.Equal(daily.CarName, player.storedCar.prefabName);
            Assert.Equal(daily.Laps, GameManager.Instance.Settings.LapCount);
            Assert.Equal(daily.CarUpgrades.acceleration, player.upgradeLevels.acceleration);
            Assert.Single(GameManager.Instance.Cars);
            Races.Drive(player, daily.Laps, daily.TargetTime / daily.Laps - 10f);

            Player stored = TestWorld.Me(backend);
            Assert.True(EngineLoop.RunUntil(() => stored.DailyDone == daily.ID, 5));
            Assert.Contains(stored.Chests, c => c.Source == "dailychallenge");
            // The results continue to the menu by themselves.
            Assert.True(Races.Until(() => SceneManager.GetActiveScene().name == Singleton.mainmenuScene, 10f));
        }
    }

    [Fact]
    public void ADailyChallengePastItsTargetTimeIsEndedAsFailedWithoutAReward()
    {
        using (var backend = Races.World())
        {
            var daily = DailyChallengeHelper.Instance;
            Assert.True(EngineLoop.RunUntil(() => daily.FetchCompleted, 5));
            daily.OpenGame();
            Races.Enter(daily.LevelName);
            RaceScene.Lap(GameManager.Instance.PlayerCar);
            Assert.True(Races.Until(() => Race.Instance.RaceState == Race.State.FINISHED, daily.TargetTime + 5f));
            Assert.True(GameManager.Instance.PlayerCar.lapCheck.TotalTime >= daily.TargetTime);
            Assert.False(MyPlayer.Me.IsFinished);
            Assert.True(Races.Until(() => Races.Intro().titleText.text == "DAILY_CHALLENGE_FAILED", 3f));
            Assert.Equal(0, TestWorld.Me(backend).DailyDone);
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void AWinCountsTowardItsAchievementWhichIsReportedToTheSignedInPlayer()
    {
        using (Races.World())
        {
            Social.TestSignIn("g-1", "Racer");
            Races.SingleRace(TestWorld.MainMenu());
            Races.Enter("Jungle_speedway");
            Races.Drive(GameManager.Instance.PlayerCar, 3, 10f);
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("rewardraceWon"));
            var reported = Races.Achievements();
            Assert.Equal("achievement_first_win", reported.Single().id);
            Assert.True(reported[0].completed);
        }
    }

    /// <summary>In the career, the player taps the first track.</summary>
    static CareerPageMenuController FirstCareerTrack(MenuStateController menu)
    {
        TestWorld.Tap(menu.careerMenu.GetComponent<CareerMenuController>().levelRoot.GetComponentsInChildren<Button>()[0]);
        EngineLoop.RunFrames(40);
        Assert.Equal(MenuState.CAREER_PAGE, menu.GetMenuState());
        return menu.careerPage.GetComponent<CareerPageMenuController>();
    }
}

/// <summary>Shared steps of a race: entering the track scene, time passing, cars driving through checkpoints.</summary>
static class Races
{
    static readonly List<string> exceptions = new List<string>();

    static Races()
    {
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Exception) exceptions.Add(text + "\n" + stack); };
    }

    /// <summary>The world has started: exceptions are collected from now on.</summary>
    public static void WatchExceptions() { exceptions.Clear(); }

    /// <summary>No exception was logged since the world started.</summary>
    public static void AssertNoExceptions() { Assert.True(exceptions.Count == 0, string.Join("\n", exceptions)); }

    /// <summary>A logged-in player past the start: the splash screen showing Play.</summary>
    public static BackendServer World()
    {
        var backend = TestWorld.StartLoggedIn();
        TestWorld.Splash();
        WatchExceptions();
        return backend;
    }

    /// <summary>Time passes: the real clock and the frames move on together, 0.1 s at a time.</summary>
    public static void Wait(float seconds)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds * 10f); i++)
        {
            EngineLoop.PassRealTime(0.1f);
            EngineLoop.Frame(0.1f);
        }
    }

    /// <summary>Time passes until the condition holds, at most the seconds given.</summary>
    public static bool Until(Func<bool> condition, float seconds)
    {
        for (int i = 0; i < seconds * 10f && !condition(); i++)
            Wait(0.1f);
        return condition();
    }

    /// <summary>The menu has loaded the track by name (its objects made as it loads): the intro flies, the countdown runs.</summary>
    public static void Enter(string track)
    {
        Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == track, 5), "the track did not load");
        Wait(6f);
        Assert.Equal(Race.State.STARTING, Race.Instance.RaceState);
        Wait(5f);
        Assert.Equal(Race.State.STARTED, Race.Instance.RaceState);
    }

    /// <summary>The car drives laps through every checkpoint, each lap taking the seconds given.</summary>
    public static void Drive(ArcadeCarController car, int laps, float lapSeconds)
    {
        for (int i = 0; i < laps; i++)
        {
            Wait(lapSeconds);
            RaceScene.Lap(car);
        }
    }

    /// <summary>From the main menu: the bottom bar's single player tab, then single race.</summary>
    public static void SingleRaceScreen(MenuStateController menu)
    {
        TestWorld.Open(menu.bottomBar, "SINGLE", MenuState.SINGLE);
        TestWorld.Open(menu.singleMenu, "OnSingleRaceButton", MenuState.SINGLE_RACE);
    }

    /// <summary>From the main menu: single player, single race, and its race button.</summary>
    public static void SingleRace(MenuStateController menu)
    {
        SingleRaceScreen(menu);
        TestWorld.Tap(menu.singleRace, "OnStartRaceButton");
    }

    public static RaceIntro Intro() { return UnityEngine.Object.FindObjectOfType<RaceIntro>(); }

    /// <summary>A finger on the lower (steering) band of the screen at x for a moment, then lifted.</summary>
    public static void Touch(float x)
    {
        Input.SetTouches(new Touch { position = new Vector2(x, 50f), phase = TouchPhase.Began });
        EngineLoop.RunFrames(15);
        Input.SetTouches();
        EngineLoop.Frame();
    }

    /// <summary>The achievements the sign-in service holds for the player.</summary>
    public static UnityEngine.SocialPlatforms.IAchievement[] Achievements()
    {
        UnityEngine.SocialPlatforms.IAchievement[] result = null;
        Social.LoadAchievements(a => result = a);
        Assert.True(EngineLoop.RunUntil(() => result != null, 5));
        return result;
    }

    /// <summary>A tap on a button of the open pause menu.</summary>
    public static void Tap(string button) { TestWorld.Tap(PauseMenu.Instance.gameObject, button); }
}
