/*
 * A static logging helper: Log passes any object straight to Unity's Debug.Log, and the
 * Register/Unregister pair attaches _HandleLog to Application.logMessageReceived and detaches it.
 */
using UnityEngine;

namespace ALRALOR
{
    class Debugger
    {
        public static bool IsLog
        {
            get;
            set;
        }

        public static bool IsShowGUI
        {
            get;
            set;
        }

        static private int _nDumpCount = 0;

        public static void Log(object message)
        {
            Debug.Log(message);
        }

        public static void Assert(bool condition)
        {
        }

        #region 日志输出

        /// <summary>
        /// Pair each call with one UnregisterLogCallback, because += on the event adds another
        /// subscription every time it runs.
        /// </summary>
        public static void RegisterLogCallback()
        {
            Application.logMessageReceived += _HandleLog;
        }

        public static void UnregisterLogCallback()
        {
            Application.logMessageReceived -= _HandleLog;
        }

        static void _HandleLog(string condition, string stackTrace, LogType type)
        {
        }

        #endregion
    }
}
