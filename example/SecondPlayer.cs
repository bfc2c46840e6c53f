using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The second player of the online jobs: a game process of its own (the `testclient` argument gives it a device of its
/// own) on the server stand-ins of the process that started it.
/// Usage: Example [data folder] [seconds to run] testclient [backend url] [custom race room] [room password]
/// Without a room it is the developer tool MultiplayerTestClient, a bot that queues for league races, races under AI
/// and returns to the menu. With a room it taps that room in the custom race room list, answers the password prompt
/// and gets ready once another player is in; kicked, it taps the room once more.
/// It plays the engine's part: each scene's objects are made as the game loads it (Scenes) and, as no physics engine
/// moves the car, its car passes the next checkpoint every second of a race. Lines starting with ### tell the steps.
/// </summary>
public static class SecondPlayer
{
    public static int Run(string dataPath, float seconds, string backendUrl, string room, string password)
    {
        EngineLoop.Reset(dataPath);
        Scenes.Start(backendUrl);
        if (room == null)
            new GameObject("MultiplayerTestClient").AddComponent<MultiplayerTestClient>();
        int tries = 0;
        MultiplayerHelper.OnJoinedRoom += () => Say("joined " + GameRoom.CurrentRoom.ID);
        MultiplayerHelper.OnKickedFromRoom += () => Say("kicked");
        MatchmakingHelper.OnMatchmakingStart += () => Say("matchmaking");
        RankSystem.OnRankUpdate += delta => Say("rank " + delta);

        string built = SceneManager.GetActiveScene().name;
        float sceneTime = 0f, raceTime = 0f;
        int checkpoint = 0;
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            EngineLoop.Frame();
            Thread.Sleep(5);
            sceneTime += Time.deltaTime;
            string scene = SceneManager.GetActiveScene().name;
            if (scene != built)
            {
                built = scene;
                sceneTime = 0f;
                checkpoint = 0;
                Say("scene " + scene);
                if (Race.Instance != null)
                    Say("race " + GameManager.GlobalSettings.raceType + " laps " + GameManager.GlobalSettings.LapCount);
            }
            if (Race.Instance != null && Race.Instance.RaceState == Race.State.STARTED && GameManager.Instance.PlayerCar != null
                && (raceTime += Time.deltaTime) >= 1f)
            {
                raceTime = 0f;
                RaceScene.Pass(GameManager.Instance.PlayerCar, ++checkpoint % SceneReferences.Instance.Checkpoints.Count);
            }
            if (room == null)
                continue;
            // The custom race guest, a returning player past the tutorial, taps: Play, the room list, the room, ready.
            if (scene == Singleton.splashScene && SplashMenuController.Instance != null && sceneTime > 2f)
            {
                sceneTime = float.MinValue;  // once
                TutorialSceneController.IsTutorialCompleted = true;
                SplashMenuController.Instance.playButton.onClick.Invoke();
            }
            if (scene != Singleton.mainmenuScene || MenuStateController.Instance == null)
                continue;
            var popup = PopupController.Instance;
            if (popup.inputRoot.activeInHierarchy)
            {
                popup.inputField.text = password;
                popup.YesButton.onClick.Invoke();
            }
            if (MultiplayerHelper.IsInRoom || MultiplayerHelper.IsJoiningRoom)
            {
                var lobby = MenuStateController.Instance.customRaceLobby;
                if (MultiplayerHelper.IsInRoom && lobby.activeInHierarchy && GameRoom.CurrentRoom.Players.Count > 1 && !MyPlayer.Me.IsReadyForCustomRace)
                {
                    lobby.GetComponent<CustomRaceController>().readyButton.onClick.Invoke();
                    Say("ready with " + GameRoom.CurrentRoom.Players.Count + " players, laps " + GameRoom.CurrentRoom.Metadata.GetInt("laps"));
                }
                continue;
            }
            if (MenuStateController.Instance.GetMenuState() == MenuState.MAINMENU && sceneTime > 1f)
            {
                sceneTime = 0f;
                Tap(MenuStateController.Instance.bottomBar, "MULTI");
            }
            else if (MenuStateController.Instance.GetMenuState() == MenuState.MULTI && sceneTime > 1f)
            {
                sceneTime = 0f;
                Tap(MenuStateController.Instance.multiMenu, "OnCustomButton");
            }
            var item = MenuStateController.Instance.joinCreate.GetComponentsInChildren<RoomItemHelper>().FirstOrDefault(r => r.roomInfo != null && r.roomInfo.ID == room);
            if (item != null && tries < 2 && sceneTime > 1f)
            {
                sceneTime = 0f;
                tries++;
                popup.plainMessage.text = "";
                item.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                if (popup.plainMessage.text != "")
                    Say("refused: " + popup.plainMessage.text);
            }
        }
        return 0;
    }

    /// <summary>A tap on the button of that name on a screen or bar.</summary>
    static void Tap(GameObject screen, string button)
    {
        screen.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.name == button).onClick.Invoke();
    }

    static void Say(string line)
    {
        System.Console.WriteLine("### " + line);
        System.Console.Out.Flush();
    }
}
