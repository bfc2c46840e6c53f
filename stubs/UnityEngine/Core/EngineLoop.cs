// The stand-in's own driver (not Unity API): plays the engine's frame loop for example/ and tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Action> s_Posted = new List<Action>();
        static string s_ResourcesPath;

        // Scene names in build order (buildIndex); a scene loaded that is not listed is appended.
        public static List<string> BuildScenes { get; } = new List<string>();

        // The folder Resources.Load reads; by default the src/Resources found above AppContext.BaseDirectory.
        public static string ResourcesPath
        {
            get
            {
                if (s_ResourcesPath != null) return s_ResourcesPath;
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                    if (Directory.Exists(Path.Combine(d.FullName, "src", "Resources"))) return s_ResourcesPath = Path.Combine(d.FullName, "src", "Resources");
                return null;
            }
        }

        // Set by Application.Quit (which never ends the process).
        public static bool QuitRequested { get; set; }
        // The last URL given to Application.OpenURL.
        public static string LastOpenedURL { get; set; }
        // The texts of the labels and fields of the last OnGUI pass (an editor window's OnGUI called by a test adds to them).
        public static List<string> GuiLabels { get; } = new List<string>();

        // Destroys every object, clears the scenes to one empty active scene, resets Time, Input, sign-in and billing,
        // points Application.persistentDataPath at dataPath and reloads PlayerPrefs (and the device id) from there.
        public static void Reset(string dataPath, string sceneName = "init")
        {
            foreach (var go in GameObject.s_All.Where(g => g.transform.m_Parent == null).ToArray()) Lifecycle.DestroyNow(go);
            Lifecycle.Clear();
            Coroutines.Clear();
            Invokes.Clear();
            Resources.Clear();
            lock (s_Posted) s_Posted.Clear();
            Time.Reset();
            Input.Reset();
            Social.Reset();
            Purchasing.UnityPurchasing.Reset();
            QuitRequested = false;
            LastOpenedURL = null;
            GuiLabels.Clear();
            Directory.CreateDirectory(dataPath);
            Application.persistentDataPath = Path.GetFullPath(dataPath);
            SystemInfo.Reset();
            PlayerPrefs.Reload();
            SceneManager.Reset(sceneName);
        }

        // Runs the action on the next frame, after the coroutines (the stand-in's own store and sign-in use it). Any thread.
        internal static void Post(Action action) { lock (s_Posted) s_Posted.Add(action); }

        // One frame: Start for new scripts, FixedUpdate at fixedDeltaTime steps, Update, coroutines, Invoke timers,
        // LateUpdate, OnGUI, then the end of the frame: pending Destroys, scene loads.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;

            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    SendAll("FixedUpdate");
                }
                finally { Time.s_InFixed = false; }
            }
            RunStarts();
            SendAll("Update");
            Coroutines.Resume();
            Invokes.Run();
            Action[] posted;
            lock (s_Posted) { posted = s_Posted.ToArray(); s_Posted.Clear(); }
            foreach (var a in posted)
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
            SendAll("LateUpdate");
            GuiLabels.Clear();
            SendAll("OnGUI");

            Lifecycle.RunPendingDestroys();
            SceneManager.EndOfFrame();
            Input.EndFrame();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        // Runs frames (sleeping a little between them so real network I/O can complete) until the condition holds
        // or timeoutSeconds of real time have passed; returns whether the condition came true.
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Frame();
                Thread.Sleep(5);
            }
            return true;
        }

        // The real clock (realtimeSinceStartup) moves on by seconds at once, as if the device had waited that long: the
        // requests in flight get that long, on the real clock, to be answered.
        public static void PassRealTime(float seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (WWW.s_InFlight > 0 && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(1);
            Time.s_RealtimePassed += Math.Max(0, seconds - clock.Elapsed.TotalSeconds);
        }

        // What the OS does when the app goes to or comes from the background: OnApplicationPause(paused) to every active script.
        public static void ApplicationPause(bool paused)
        {
            foreach (var mb in Lifecycle.s_Behaviours.ToArray())
                if (mb.isActiveAndEnabled) Messages.Send(mb, "OnApplicationPause", paused);
        }

        static void RunStarts()
        {
            foreach (var mb in Lifecycle.s_Behaviours.ToArray())
                if (!mb.m_Started && mb.m_EnableCalled && !mb.m_Destroyed) { mb.m_Started = true; Messages.Send(mb, "Start"); }
        }

        static void SendAll(string message)
        {
            foreach (var mb in Lifecycle.s_Behaviours.ToArray())
                if (mb.m_Started && mb.m_EnableCalled && !mb.m_Destroyed) Messages.Send(mb, message);
        }
    }
}
