// Stand-in for UnityEngine.Camera and RectTransformUtility: settings kept and screen projection computed; nothing renders.
using System;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float m_Aspect;
        bool m_AspectSet;

        public RenderTexture targetTexture { get; set; }
        public float depth { get; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool orthographic { get; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Fixed at 60 here; Unity lets it be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType(typeof(Camera)))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }

        public float aspect
        {
            get
            {
                if (m_AspectSet) return m_Aspect;
                Rect p = pixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set { m_Aspect = value; m_AspectSet = true; }
        }

        public void ResetAspect() { m_AspectSet = false; }

        /// <summary>
        /// Draws nothing, unlike Unity, which renders the camera's view into its target texture or
        /// the screen.
        /// </summary>
        public void Render() { }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = local.z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = local.x / (halfH * aspect), ny = local.y / halfH;
            Rect p = pixelRect;
            return new Vector3(p.x + (nx + 1f) * 0.5f * p.width, p.y + (ny + 1f) * 0.5f * p.height, local.z);
        }
    }

    public static class RectTransformUtility
    {
        // With no camera (an overlay canvas) world positions already are screen positions.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }
    }
}
