using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Starts the server stand-ins on this machine and the game from its first scene; each scene the game loads is built as
/// it loads (Scenes). Runs frames until the splash screen shows its Play button (tapping it is the player's part) and
/// prints what it reached.
/// Usage: Example [data folder] [seconds to run]; with testclient the second player of the online jobs (SecondPlayer).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        string dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
        float seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 30f;
        Directory.CreateDirectory(dataPath);
        if (args.Length > 3 && args[2] == "testclient")
            return SecondPlayer.Run(dataPath, seconds, args[3], args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : "");
        using (var backend = InitScene.StartBackend(0, Path.Combine(dataPath, "backend.json")))
        using (var game = new Servers.GameServer(80))
        using (var chat = new Servers.ChatServer(9002))
        {
            EngineLoop.Reset(dataPath);
            game.Start();
            chat.Start();
            Scenes.Start(backend.Url);
            bool started = EngineLoop.RunUntil(Scenes.SplashShowsPlay, seconds);
            // The player leaves the app: the game writes its save file on pause.
            EngineLoop.ApplicationPause(true);
            Debug.Log(started ? "Reached: the " + SceneManager.GetActiveScene().name + " screen with its Play button, " + Singleton.mainmenuScene + " loaded behind it; logged in as "
                + Backend.Instance.myDevice + ", economy " + EconomyHelper.LatestResponse : "Not started within " + seconds + " s");
            return started ? 0 : 1;
        }
    }
}
