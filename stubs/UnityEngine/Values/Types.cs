// Stand-in for UnityEngine's small value types and enums (Resolution, Touch, ForceMode, HideFlags ...).
using System;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    /// <summary>
    /// Get-only in this stub, so fingerId is always 0; Unity's Touch lets it be set.
    /// </summary>
    public struct Touch
    {
        public int fingerId { get; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public enum RenderMode { ScreenSpaceCamera = 1 }

    public enum RenderTextureFormat { Default = 7 }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    [Flags]
    public enum HideFlags
    {
        DontSave = 52
    }
}
