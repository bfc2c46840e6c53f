// Stand-in for UnityEngine.Input: nothing is pressed or touched unless a test sets it with the Set* methods (stand-in API).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { Return = 13, Space = 32, G = 103, F1 = 282, F2 = 283, Joystick1Button0 = 350 }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();
        static Touch[] s_Touches = new Touch[0];

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static float GetAxis(string axisName) { return 0f; }
        public static int touchCount { get { return s_Touches.Length; } }
        public static Touch[] touches { get { return (Touch[])s_Touches.Clone(); } }

        // Stand-in API for tests: a press (or release) shows as GetKeyDown (GetKeyUp) during the next frame only.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && s_Held.Add(key)) s_Down.Add(key);
            if (!pressed && s_Held.Remove(key)) s_Up.Add(key);
        }
        public static void SetTouches(params Touch[] touches) { s_Touches = touches ?? new Touch[0]; }

        internal static void EndFrame() { s_Down.Clear(); s_Up.Clear(); }
        internal static void Reset() { s_Held.Clear(); EndFrame(); s_Touches = new Touch[0]; }
    }
}
