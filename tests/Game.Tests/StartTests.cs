using System.IO;
using Servers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The start: from the init scene to a logged-in player, and the login's error paths.</summary>
public class StartTests
{
    [Fact]
    public void InitSceneLogsInLoadsTheSavesAndTheRegionAndTheSplashShowsPlayWithTheMenuLoadedBehind()
    {
        var server = InitScene.StartBackend();
        server.Catalog.Region = "asia";
        using (var backend = TestWorld.StartLoggedIn(server))
        {
            TestWorld.Splash();
            Assert.False(MenuStateController.Instance.mainMenu.activeSelf);  // loaded, waiting for Play
            Assert.Equal("asia", RegionSelector.ClosestRegion);
            Player player = TestWorld.Me(backend);
            Assert.Equal(player.Id.ToString(), PlayerPrefs.GetString("backend_password", ""));
            Assert.Equal(player.Coins, EconomyHelper.LatestResponse.GetInt("coins"));
            Assert.Equal(-30, (int)CloudPlayerPrefs.SharedInstance.GetInt("matchmakingPenalty"));

            // The save file and the economy cache are checked only after the pause.
            EngineLoop.ApplicationPause(true);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "CloudPlayerPrefs.save")));
            Assert.Contains("\"coins\":" + player.Coins, PlayerPrefs.GetString("economyCache", ""));
        }
    }

    [Fact]
    public void AnOldVersionIsStoppedByLoginCheck()
    {
        using (var backend = InitScene.StartBackend())
        {
            // This is set before the client starts, so the login check sees it.
            backend.Catalog.MinVersion = "99.0";
            TestWorld.Reset();
            Scenes.Start(backend.Url);
            Assert.True(EngineLoop.RunUntil(() => LoginCheck.active, 10));

            Assert.True(Backend.IsOldVersion);
            Assert.False(Backend.HasLoggedIn);
            Assert.Equal("NEW_VERSION_AVAILABLE", PopupController.Instance.popupHeader.text);
        }
    }

    [Fact]
    public void ALoginWithTheBackendDownIsRetriedUntilItAnswers()
    {
        // Starting a server only to get a free port, then disposing it, leaves that port closed,
        // so the client's login meets a refused connection.
        var down = new BackendServer();
        int port = new System.Uri(down.Url).Port;
        down.Dispose();
        TestWorld.Reset();
        Scenes.Start("http://127.0.0.1:" + port);
        Assert.False(EngineLoop.RunUntil(() => Backend.HasLoggedIn, 2));
        // The login is still unfinished after two seconds but not marked failed, so it is being
        // retried rather than given up.
        Assert.False(Backend.LoginFailed);

        // The new server reuses the same port, so the already-started client can reach it without
        // a restart.
        using (var backend = new BackendServer(port))
        {
            backend.Start();
            Assert.True(EngineLoop.RunUntil(() => Backend.HasLoggedIn, 10));
        }
    }
}
