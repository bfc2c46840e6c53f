// Stand-in for UnityEngine.Application: a device-like answer set (Android platform, LAN reachability); Quit and OpenURL are only recorded.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        Android = 11
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public enum SystemLanguage
    {
        Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9,
        English = 10, Estonian = 11, Faroese = 12, Finnish = 13, French = 14, German = 15, Greek = 16, Hebrew = 17, Icelandic = 19,
        Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23, Latvian = 24, Lithuanian = 25, Norwegian = 26, Polish = 27,
        Portuguese = 28, Romanian = 29, Russian = 30, SerboCroatian = 31, Slovak = 32, Slovenian = 33, Spanish = 34, Swedish = 35,
        Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Hungarian = 18
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        [ThreadStatic] static bool s_InLog;
        public static event LogCallback logMessageReceived;

        // Called by Debug; a handler that logs again does not recurse.
        internal static void RaiseLog(string text, Exception e, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null || s_InLog) return;
            s_InLog = true;
            try
            {
                if (e != null) handlers(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", type);
                else handlers(text, Environment.StackTrace, type);
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { s_InLog = false; }
        }

        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-standin-data");
        /// <summary>
        /// Always Android, whatever the host; Unity reports the platform the player actually runs
        /// on.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        public static string version { get { return "1.0"; } }
        public static string bundleIdentifier { get { return "com.example.racing"; } }
        /// <summary>
        /// Fixed at local-network reachability; Unity reports the device's current connection,
        /// which can change while running.
        /// </summary>
        public static NetworkReachability internetReachability { get; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static int targetFrameRate { get; set; } = -1;
        public static SystemLanguage systemLanguage { get; } = SystemLanguage.English;

        // Never ends the process: sends OnApplicationQuit and sets EngineLoop.QuitRequested.
        public static void Quit()
        {
            if (EngineLoop.QuitRequested) return;
            EngineLoop.QuitRequested = true;
            foreach (var mb in Lifecycle.s_Behaviours.ToArray())
                if (!mb.m_Destroyed) Messages.Send(mb, "OnApplicationQuit");
        }

        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            EngineLoop.LastOpenedURL = url;
        }
    }
}
