// Stand-in for UnityEngine.Time: frame times advanced by EngineLoop.Frame; realtimeSinceStartup is the real clock (EngineLoop.PassRealTime moves it on).
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static float s_DeltaTime, s_Time;
        internal static bool s_InFixed;
        internal static float s_LevelLoadTime;
        internal static double s_RealtimePassed;

        public static float deltaTime { get { return s_InFixed ? fixedDeltaTime : s_DeltaTime; } internal set { s_DeltaTime = value; } }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get { return s_InFixed ? fixedTime : s_Time; } internal set { s_Time = value; } }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)(s_Clock.Elapsed.TotalSeconds + s_RealtimePassed); } }
        public static float timeScale { get; set; } = 1f;
        public static float timeSinceLevelLoad { get { return s_Time - s_LevelLoadTime; } }
        public static int frameCount { get; internal set; }

        internal static void Reset()
        {
            s_DeltaTime = s_Time = s_LevelLoadTime = 0;
            unscaledDeltaTime = fixedTime = unscaledTime = 0;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
            frameCount = 0;
            s_InFixed = false;
        }
    }
}
