// Stand-in for UnityEngine.UI.ScrollRect and LayoutElement: the scroll position and layout sizes are kept; no layout runs.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        [NonSerialized] Vector2 m_Position = new Vector2(0f, 1f);

        public RectTransform content { get; set; }
        public RectTransform viewport { get; }

        public void StopMovement() { }

        // Without layout the position is what was last set (top-left at first).
        public Vector2 normalizedPosition
        {
            get { return m_Position; }
            set { m_Position = value; }
        }

        public float horizontalNormalizedPosition
        {
            get { return m_Position.x; }
            set { normalizedPosition = new Vector2(value, m_Position.y); }
        }

        public float verticalNormalizedPosition
        {
            get { return m_Position.y; }
            set { normalizedPosition = new Vector2(m_Position.x, value); }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual float preferredHeight { get; set; } = -1f;
    }
}
