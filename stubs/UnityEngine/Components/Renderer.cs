// Stand-in for UnityEngine.Renderer and its kinds: values kept, `material` makes the per-renderer instance as Unity does; nothing draws.
using System;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [NonSerialized] Material m_Instance;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        // The first read copies the shared material into an instance owned by this renderer.
        public Material material
        {
            get
            {
                if (sharedMaterial == null) return null;
                if (!ReferenceEquals(sharedMaterial, m_Instance))
                {
                    m_Instance = new Material(sharedMaterial);
                    m_Instance.name = sharedMaterial.name + " (Instance)";
                    sharedMaterial = m_Instance;
                }
                return m_Instance;
            }
            set { sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public void SetPositions(Vector3[] positions) { }
    }
}
