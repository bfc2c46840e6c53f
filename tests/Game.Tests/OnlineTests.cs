using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Online races and chat: the league race from the find-match button, league info,
/// custom race rooms with a second game process, lobby chat, and the MultiplayerTestClient bot.
/// </summary>
public class OnlineTests
{
    [Fact]
    public void LeagueRaceFromFindMatchAgainstTheMatchsBotsEndsWithTheNewRankAndLeague()
    {
        using (var w = new OnlineWorld())
        {
            w.Backend.Catalog.MatchWaitSeconds = 2;  // the first poll waits, a later one gets the match
            w.SetRank(290);
            var slots = w.FindMatch().GetComponentsInChildren<MatchMakingItem>();
            Assert.Equal(8, slots.Length);
            Assert.Equal("Player", slots[0].nameText.text);  // until the room is joined only this player is known
            Assert.False(slots[1].nameText.gameObject.activeSelf);

            OnlineWorld.EnterRace(30);
            Game game = w.Backend.State.Games.Values.Single();
            Assert.Equal(game.Scene, SceneManager.GetActiveScene().name);
            Assert.Equal(GameManager.RaceType.RACINGLEAGUE, GameManager.GlobalSettings.raceType);
            Assert.Equal(game.Room, GameRoom.CurrentRoom.ID);
            Assert.True(MyPlayer.Me.IsMaster);
            Assert.False(GameRoom.CurrentRoom.IsVisible);  // the master hides the room from matchmaking
            var bots = GameRoom.CurrentRoom.Players.Where(p => p.IsMultiplayerBot).ToList();
            Assert.Equal(game.Bots.Select(b => b.Username), bots.Select(b => b.Username));
            Assert.All(bots, b => Assert.Equal(ControlType.AI, b.Car.input.controlType));

            OnlineWorld.Drive(GameManager.Instance.PlayerCar, 3);
            Assert.True(EngineLoop.RunUntil(() => RankSystem.Instance.RankReceived, 15), "no rank came");
            Assert.Equal(320, Profile.GetProfile().root.GetInt("rank"));
            Assert.Equal(320, w.Me.Rank);
            Assert.Equal(30, MyPlayer.Me.DeltaRank);
            Assert.Same(LeagueManager.Instance.leagues[1], LeagueManager.Instance.GetCurrentLeague());
            Assert.True(LeagueManager.Instance.LeagueChanged());
            // The rank update leaves the room; the race ends and its scene stays for the results.
            Assert.False(MultiplayerHelper.IsInRoom);
            EngineLoop.RunFrames(10);
            Assert.Equal(Race.State.FINISHED, Race.Instance.RaceState);
            Assert.Equal(game.Scene, SceneManager.GetActiveScene().name);

            // The results' Continue, then the rewards: each chest tapped through, the league progress, the league-up claim.
            var results = UI.Instance.resultsScreen;
            Assert.True(EngineLoop.RunUntil(() => results.ContinueButton.gameObject.activeInHierarchy && results.ContinueButton.IsInteractable(), 15), "the results did not take taps");
            TestWorld.Tap(results.ContinueButton);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == Singleton.mainmenuScene, 5));
            var rewards = MenuStateController.Instance.rewardsController;
            var chest = rewards.chestController;
            var progress = rewards.leagueProgressRoot.GetComponent<LeagueProgressController>();
            var opened = new System.Collections.Generic.List<string>();
            bool progressShown = false, rolled = false;
            while (true)
            {
                Assert.True(EngineLoop.RunUntil(() => {
                    progressShown |= progress.gameObject.activeInHierarchy;
                    rolled |= progress.gameObject.activeInHierarchy && progress.currentTrophies.text == "320" && !progress.trophyChange.gameObject.activeSelf;
                    return chest.upgradeRoot.activeInHierarchy || rewards.leagueRoot.activeInHierarchy;
                }, 20), "no chest and no league-up shown");
                if (rewards.leagueRoot.activeInHierarchy) break;
                opened.Add(chest.chestHelper.Chest.chestSource);
                TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
                RewardsTests.TapThrough(chest);
            }
            Assert.Equal("matchmaking", opened[0]);
            // The panel shows only where the matchmaking chest was the last one opened (a bonus chest may follow it).
            if (opened.Last() == "matchmaking") Assert.True(rolled, "the league progress did not roll to 320");
            else Assert.False(progressShown);
            TestWorld.Tap(rewards.leagueRoot, "OnClaimLeagueBonus");
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10));
            Assert.Equal("leagueUp", chest.chestHelper.Chest.chestSource);
            TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
            RewardsTests.TapThrough(chest);
            Assert.True(EngineLoop.RunUntil(RewardsTests.BackInTheMenu, 10), "the menu did not return to MULTI");
            Races.AssertNoExceptions();
        }
    }

    [Fact]
    public void LeavingMatchmakingStopsTheSearchTellsTheServerAndGoesBackToTheMultiplayerMenu()
    {
        using (var w = new OnlineWorld(servers: false))
        {
            int left = 0;
            Action onLeft = () => left++;
            MatchMakingController.OnLeftMatchmaking += onLeft;
            try
            {
                var matchmaking = w.FindMatch();
                Assert.True(EngineLoop.RunUntil(() => w.Backend.State.Queue.ContainsKey(w.Me.Id), 5));
                TestWorld.Tap(matchmaking, "Back");
                Assert.True(EngineLoop.RunUntil(() => !w.Backend.State.Queue.ContainsKey(w.Me.Id), 5), "the server still has the player waiting");
                Assert.Equal(1, left);
                Assert.False(MatchmakingHelper.Instance.IsMatchmaking);
                Assert.True(EngineLoop.RunUntil(() => w.Menu.multiMenu.activeSelf, 5));
                EngineLoop.RunFrames(300);  // no later poll queues the player again
                Assert.False(w.Backend.State.Queue.ContainsKey(w.Me.Id));
            }
            finally { MatchMakingController.OnLeftMatchmaking -= onLeft; }
        }
    }

    [Fact]
    public void LeagueInfoShowsEachLeaguesTrophyRangeProgressTheSeasonTimerAndWhatIsNew()
    {
        using (var w = new OnlineWorld(servers: false))
        {
            w.SetRank(350);
            var multi = w.Multi();
            var header = multi.leagueItems[0];
            Assert.Equal("LEAGUE2", header.leagueName.text);
            Assert.Equal("300 - 799", header.trophyRange.text);
            Assert.Equal("10%", header.nextLeagueProgress.text);
            Assert.True(header.progressRoot.activeSelf);
            TestWorld.Tap(multi, "OnNextLeague");
            Assert.Equal("800 - 1499", header.trophyRange.text);
            for (int i = 0; i < 3; i++) TestWorld.Tap(multi, "OnNextLeague");  // kept at the last league
            Assert.Equal("1500+", header.trophyRange.text);

            // A player at the top: the season timer instead of the progress, counted on the server's clock to the season's
            // end that the backend serves in the shared config (the month's end).
            var now = DateTime.UtcNow;
            long end = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1).ToUnixTimeSeconds();
            Assert.Equal(end, (int)CloudPlayerPrefs.SharedInstance.GetInt("nextSeasonTimestamp"));
            w.SetRank(1600);
            TestWorld.Tap(multi, "OnPreviousLeague");
            TestWorld.Tap(multi, "OnNextLeague");
            Assert.True(header.timerRoot.activeSelf);
            Assert.False(header.progressRoot.activeSelf);
            Assert.Equal("Season ends in " + (end - global::Backend.Instance.ServerTimeStamp) / 86400 + " days", header.seasonTimer.text);

            TestWorld.Tap(multi, "OnLeagueInfo");
            Assert.True(EngineLoop.RunUntil(() => w.Menu.leagueView.activeSelf, 5));
            EngineLoop.RunFrames(2);
            Assert.Equal(new[] { "0 - 299", "300 - 799", "800 - 1499", "1500+" },
                w.Menu.leagueView.GetComponentsInChildren<LeagueHeaderController>().Select(h => h.trophyRange.text));

            // What a league brings: the tracks listed for it and for none before, the cars it unlocks.
            CarManager.Instance.FindCar("3.Buggy").unlockLeague = 1;
            var whatsNew = TestWorld.Screen<WhatsNewController>(n => {
                n.trackItem = Prefab.Asset<WhatsNewItem>();
                n.carItem = Prefab.Asset<WhatsNewItem>();
            });
            whatsNew.UpdateLeague(LeagueManager.Instance.leagues[1]);
            Assert.Equal(new[] { "NEW_CAR: \n3.Buggy", "NEW_TRACK: \n2" },
                whatsNew.contentRoot.GetComponentsInChildren<WhatsNewItem>().Select(i => i.text.text));
        }
    }

    [Fact]
    public void CustomRaceRoomWithAPasswordIsJoinedFromTheListAndStartsWithTheHostsSettingsOnceBothAreReady()
    {
        using (var w = new OnlineWorld())
        {
            var lobby = w.CreateRoom("secret");
            using (var guest = new SecondPlayer(w.Backend, 90, GameRoom.CurrentRoom.ID, "secret"))
            {
                Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Players.Count == 2 && GameRoom.CurrentRoom.Players.All(p => p.CarName != ""), 60), "the guest did not join");
                EngineLoop.RunFrames(2);
                Assert.Equal(2, lobby.items.Count(i => i.gameObject.activeSelf));
                Assert.Equal("PLAYERS: 2/4", lobby.playerCount.text);

                // The host's settings: 4 laps.
                TestWorld.Tap(lobby.settingsButton);
                Assert.True(EngineLoop.RunUntil(() => w.Menu.createRoom.activeSelf, 5));
                EngineLoop.RunFrames(40);
                w.Menu.createRoom.GetComponentsInChildren<SliderSelectionController>().Single(s => s.playerPrefsKey == "customRaceLapCount").slider.value = 4;
                TestWorld.Tap(w.Menu.createRoom, "OnCreateRoom");
                Assert.True(EngineLoop.RunUntil(() => lobby.isActiveAndEnabled, 5));
                Assert.Equal(4, GameRoom.CurrentRoom.Metadata.GetInt("laps"));

                Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Players.Any(p => !p.IsMe && p.IsReadyForCustomRace), 30), "the guest did not get ready");
                Assert.True(lobby.items[1].readyIcon.activeSelf);
                Assert.False(GameRoom.CurrentRoom.IsAllReadyForCustomRace);
                TestWorld.Tap(lobby.readyButton);
                Assert.True(EngineLoop.RunUntil(() => lobby.infoText.text.StartsWith("GAME_STARTS"), 5), "no countdown");
                OnlineWorld.EnterRace(10);
                Assert.Equal(GameManager.RaceType.CUSTOMRACE, GameManager.GlobalSettings.raceType);
                Assert.Equal(4, GameManager.GlobalSettings.LapCount);
                Assert.Equal(2, GameManager.Instance.Cars.Count);
                Assert.True(EngineLoop.RunUntil(() => guest.Said("race CUSTOMRACE laps 4"), 20), "the guest did not race: " + guest);
            }
        }
    }

    [Fact]
    public void AKickedPlayerLeavesTheRoomAndIsRefusedWhenTappingItAgain()
    {
        using (var w = new OnlineWorld())
        {
            var lobby = w.CreateRoom("");
            using (var guest = new SecondPlayer(w.Backend, 90, GameRoom.CurrentRoom.ID))
            {
                Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Players.Count == 2 && GameRoom.CurrentRoom.Players.All(p => p.CarName != ""), 60), "the guest did not join");
                EngineLoop.RunFrames(2);
                var guestPlayer = GameRoom.CurrentRoom.Players.Single(p => !p.IsMe);
                TestWorld.Tap(lobby.items[1].GetComponent<UnityEngine.UI.Button>());  // rows go by player id: the guest came later
                TestWorld.Yes();
                Assert.True(GameRoom.CurrentRoom.IsPlayerKicked(guestPlayer));
                Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom.Players.Count == 1, 20), "the guest stayed");
                Assert.True(EngineLoop.RunUntil(() => guest.Said("refused: You are banned from room."), 30), "the guest was not refused: " + guest);
                Assert.True(guest.Said("kicked"));
                Assert.Single(GameRoom.CurrentRoom.Players);
            }
        }
    }

    [Fact]
    public void ChatMessageSentFromTheLobbyChatComesBackThroughTheProfanityFilterAndTheRoomTellsWhoIsOnline()
    {
        using (var w = new OnlineWorld())
        {
            var chat = w.CreateRoom("").chatController;  // the lobby's chat: its channel is the room
            string room = GameRoom.CurrentRoom.ID;
            Assert.True(EngineLoop.RunUntil(() => ChatController.Instance.CanChatInChannel(room), 15), "the chat did not connect");
            EngineLoop.RunFrames(15);
            Assert.True(chat.inputRoot.activeSelf);
            Assert.False(chat.connectingRoot.activeSelf);
            chat.chatInput.text = "What the HECK";
            TestWorld.Tap(chat.inputRoot, "OnSendButton");
            Assert.Equal("", chat.chatInput.text);
            Assert.True(EngineLoop.RunUntil(() => chat.chatText.gameObject.activeSelf, 10), "the message did not come back");
            Assert.Contains(">Player: </color>", chat.chatText.text);
            Assert.EndsWith(">What the ****</color>", chat.chatText.text);  // the word list shipped with the game
            Assert.True(VallaNex.ChatClient.Instance.IsPlayerOnline(room, global::Backend.Instance.myDevice));
            Assert.Equal(1, VallaNex.ChatClient.Instance.GetClients(room).Count);
        }
    }

    [Fact]
    public void MultiplayerTestClientQueuesRacesUnderAIAndReturnsToTheMenuToQueueAgain()
    {
        using (var w = new OnlineWorld())
        using (var bot = new SecondPlayer(w.Backend, 150))
        {
            w.Backend.Catalog.MatchSize = 2;  // a match as soon as two players wait
            Player botPlayer = null;
            Assert.True(EngineLoop.RunUntil(() => (botPlayer = w.Backend.State.Players.Values.FirstOrDefault(p => p.Device.StartsWith("client_test"))) != null
                && w.Backend.State.Queue.ContainsKey(botPlayer.Id), 60), "the bot did not queue: " + bot);
            w.FindMatch();
            OnlineWorld.EnterRace(30);
            var rival = GameRoom.CurrentRoom.Players.Single(p => !p.IsMe);
            Assert.Equal(botPlayer.Id, rival.ID);
            Assert.NotEqual("Player", rival.Username);  // the bot's own random name
            Assert.True(rival.Metadata.GetBool("isBot"));

            OnlineWorld.Drive(GameManager.Instance.PlayerCar, 3);
            Assert.True(EngineLoop.RunUntil(() => RankSystem.Instance.RankReceived, 60), "no rank came: " + bot);
            Game game = w.Backend.State.Games.Values.Single();
            Assert.True(game.Times["p" + botPlayer.Id] > 0, "the bot did not finish");
            Assert.True(EngineLoop.RunUntil(() => bot.Lines.Count(l => l == "matchmaking") == 2 && w.Backend.State.Queue.ContainsKey(botPlayer.Id), 60),
                "the bot did not queue again: " + bot);
            Assert.True(bot.Said("scene " + Singleton.mainmenuScene));
        }
    }
}

/// <summary>
/// The online world: the game server and chat stand-ins on their ports (unless servers is false), the backend, a
/// logged-in player past the splash screen in the main menu. Disposing leaves any room and stops the servers.
/// </summary>
sealed class OnlineWorld : IDisposable
{
    public readonly GameServer GameServer;
    public readonly ChatServer ChatServer;
    public readonly BackendServer Backend;
    public readonly Player Me;
    public readonly MenuStateController Menu;

    public OnlineWorld(bool servers = true)
    {
        try
        {
            if (servers)
            {
                (GameServer = new GameServer(80)).Start();
                (ChatServer = new ChatServer(9002)).Start();
            }
            Backend = TestWorld.StartLoggedIn();
            Me = TestWorld.Me(Backend);
            Menu = TestWorld.MainMenu();
            Races.WatchExceptions();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // A race still on ends as the player leaves it, while the game's managers are still there.
        if (Race.Instance != null)
            SceneManager.LoadScene(Singleton.mainmenuScene);
        if (MultiplayerHelper.Instance != null)
            MultiplayerHelper.Disconnect();
        EngineLoop.RunFrames(2);
        Backend?.Dispose();
        GameServer?.Dispose();
        ChatServer?.Dispose();
    }

    /// <summary>The player's trophies on the server (and its free disconnects), loaded by a /login refresh.</summary>
    public void SetRank(int rank, int freeDisconnects = 1)
    {
        Me.Rank = rank;
        Me.FreeDisconnects.Last = freeDisconnects;
        TestWorld.Refresh();
    }

    /// <summary>The bottom bar's multiplayer tab, once the screen is shown and its opening has run.</summary>
    public MultiplayerMenuController Multi()
    {
        TestWorld.Tap(Menu.bottomBar, "MULTI");
        return Shown<MultiplayerMenuController>(Menu.multiMenu);
    }

    public static T Shown<T>(GameObject screen) where T : Component
    {
        Assert.True(EngineLoop.RunUntil(() => screen.activeSelf, 5), screen.name + " did not open");
        EngineLoop.RunFrames(40);
        return screen.GetComponent<T>();
    }

    /// <summary>The multiplayer screen's find-match button: the server is up, the matchmaking screen opens.</summary>
    public MatchMakingController FindMatch()
    {
        TestWorld.Tap(Multi(), "OnFindMatchButton");
        return Shown<MatchMakingController>(Menu.matchmaking);
    }

    /// <summary>The game has loaded a track (its objects made as it loads): the intro flies, the countdown runs on the server's clock.</summary>
    public static void EnterRace(float seconds)
    {
        Assert.True(EngineLoop.RunUntil(() => LevelManager.Instance.levels.Any(l => l.SceneName == SceneManager.GetActiveScene().name), seconds), "no race loaded");
        Assert.True(EngineLoop.RunUntil(() => Race.Instance.RaceState == Race.State.STARTED, 30), "the race did not start");
    }

    /// <summary>The car drives laps through every checkpoint, each lap taking a few seconds.</summary>
    public static void Drive(ArcadeCarController car, int laps)
    {
        for (int i = 0; i < laps; i++)
        {
            EngineLoop.RunFrames(300);
            RaceScene.Lap(car);
        }
    }

    /// <summary>Multiplayer, custom race, create: the room settings with a password (or none), then create; the lobby
    /// once the room is joined.</summary>
    public CustomRaceController CreateRoom(string password)
    {
        TestWorld.Tap(Multi(), "OnCustomButton");
        TestWorld.Tap(Shown<RoomMenuController>(Menu.joinCreate), "OnCreateRoom");
        Shown<RoomCreateController>(Menu.createRoom);
        var pass = Menu.createRoom.GetComponentInChildren<RoomPasswordController>();
        if (password != "")
        {
            TestWorld.Tap(pass, "OnEnableButton");
            pass.passwordEdit.text = password; // typed, then the editing ends
            pass.passwordEdit.onEndEdit.Invoke(password);
        }
        TestWorld.Tap(Menu.createRoom, "OnCreateRoom");
        Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.IsInRoom && Menu.customRaceLobby.activeSelf, 15), "the room was not made");
        EngineLoop.RunFrames(40);
        return Menu.customRaceLobby.GetComponent<CustomRaceController>();
    }
}

/// <summary>
/// A second game process (example/SecondPlayer) on this test's servers, with a device of its own; the lines it tells
/// (### ...) are collected. Disposing kills it.
/// </summary>
sealed class SecondPlayer : IDisposable
{
    readonly Process process;
    public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

    public SecondPlayer(BackendServer backend, int seconds, params string[] room)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N")));
        start.ArgumentList.Add(seconds.ToString());
        start.ArgumentList.Add("testclient");
        start.ArgumentList.Add(backend.Url);
        foreach (string arg in room) start.ArgumentList.Add(arg);
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("### ")) Lines.Enqueue(e.Data.Substring(4)); };
        process.ErrorDataReceived += (s, e) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public bool Said(string line) { return Lines.Contains(line); }

    public override string ToString() { return string.Join(" | ", Lines); }

    public void Dispose()
    {
        try { process.Kill(true); } catch (InvalidOperationException) { }
        process.WaitForExit(5000);
        process.Dispose();
    }
}
