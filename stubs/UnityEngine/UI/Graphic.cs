// Stand-in for UnityEngine.UI.Graphic, MaskableGraphic, VertexHelper and UIVertex: values kept; dirty graphics run OnPopulateMesh on a canvas update (the mesh data is not kept); nothing draws.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly List<Graphic> s_Dirty = new List<Graphic>();

        [SerializeField] Color m_Color = Color.white;
        [NonSerialized] bool m_VertsDirty;

        static Graphic() { Canvas.s_WillRenderCanvases += RebuildDirty; }

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        /// <summary>
        /// Null here; Unity's default is a white texture.
        /// </summary>
        public virtual Texture mainTexture { get { return null; } }

        public RectTransform rectTransform { get { return transform as RectTransform; } }

        public virtual void SetAllDirty() { SetMaterialDirty(); SetVerticesDirty(); }

        /// <summary>
        /// Does nothing here; in Unity it queues the graphic for a material rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            if (!s_Dirty.Contains(this)) s_Dirty.Add(this);
        }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { s_Dirty.Remove(this); base.OnDisable(); }

        public Rect GetPixelAdjustedRect() { return rectTransform != null ? rectTransform.rect : new Rect(); }

        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        internal void Rebuild()
        {
            if (!m_VertsDirty) return;
            m_VertsDirty = false;
            OnPopulateMesh(new VertexHelper());
        }

        static void RebuildDirty()
        {
            var dirty = s_Dirty.ToArray();
            s_Dirty.Clear();
            foreach (var g in dirty)
                if (g != null && g.IsActive()) g.Rebuild();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }

    public class VertexHelper : IDisposable
    {
        public void Clear() { }
        public void AddVert(UIVertex v) { }
        public void AddTriangle(int idx0, int idx1, int idx2) { }
        public void Dispose() { Clear(); }
    }
}
