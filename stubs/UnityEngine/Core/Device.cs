// Stand-in for UnityEngine.Screen, SystemInfo, QualitySettings and SleepTimeout: a phone-like screen and a stable device id kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Starts at 1920x1080 whatever the host display; Unity reports the actual screen size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Resolution currentResolution { get { return new Resolution { width = width, height = height }; } }
        /// <summary>
        /// Takes effect at once here; Unity applies a resolution change when the current frame
        /// ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        static string s_Id;

        // A random id made once and kept in Application.persistentDataPath (device_id.txt).
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_Id != null) return s_Id;
                string file = Path.Combine(Application.persistentDataPath, "device_id.txt");
                if (File.Exists(file)) return s_Id = File.ReadAllText(file).Trim();
                s_Id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(file, s_Id);
                return s_Id;
            }
        }
        public static string deviceModel { get { return "Stand-in device"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }

        internal static void Reset() { s_Id = null; }
    }

    // Android-only JNI: not on Android here, so a call logs, is kept in Calls ("class.method(args)") and returns the default.
    public class AndroidJavaObject : IDisposable
    {
        public static readonly List<string> Calls = new List<string>();
        readonly string m_ClassName;
        public AndroidJavaObject(string className) { m_ClassName = className; }
        public void CallStatic(string methodName, params object[] args)
        {
            Log(methodName);
            lock (Calls) Calls.Add(m_ClassName + "." + methodName + "(" + string.Join(", ", args ?? new object[0]) + ")");
        }
        public void Dispose() { }
        void Log(string member) { Debug.Log("AndroidJavaObject: " + m_ClassName + "." + member + " is not available (not on Android)"); }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
