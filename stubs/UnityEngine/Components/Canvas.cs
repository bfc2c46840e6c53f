// Stand-in for UnityEngine.Canvas, CanvasGroup and CanvasRenderer: group settings and renderer colour kept; ForceUpdateCanvases rebuilds dirty UI graphics' meshes (nothing draws).
using System;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        // Set by the UI layer: rebuilds every dirty Graphic (UnityEngine.UI registers it).
        internal static Action s_WillRenderCanvases;

        public RenderMode renderMode { get; }
        public float scaleFactor { get; } = 1f;
        public Camera worldCamera { get; }

        public static void ForceUpdateCanvases() { s_WillRenderCanvases?.Invoke(); }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public Color GetColor() { return m_Color; }
        public void SetColor(Color color) { m_Color = color; }
    }
}
