// Stand-in for UnityEngine.RectTransform: anchors, pivot and size kept; anchoredPosition is the local x/y; rect follows from size and anchors.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);

        internal override void CopyValues(Transform other)
        {
            base.CopyValues(other);
            if (other is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }

        public Vector2 anchoredPosition
        {
            // This is taken as localPosition's x and y, but in Unity it is the pivot's offset from
            // the anchor reference point, so the two match only when the anchors sit at the
            // parent's pivot.
            get { var p = localPosition; return new Vector2(p.x, p.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Vector3 anchoredPosition3D { get { return localPosition; } set { localPosition = value; } }

        Vector2 ParentSize { get { return m_Parent is RectTransform p ? p.rect.size : new Vector2(0, 0); } }

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize, d = sizeDelta, amin = anchorMin, amax = anchorMax, pv = pivot;
                float w = d.x + (amax.x - amin.x) * ps.x, h = d.y + (amax.y - amin.y) * ps.y;
                return new Rect(-pv.x * w, -pv.y * h, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize, d = sizeDelta, amin = anchorMin, amax = anchorMax;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - (amax.x - amin.x) * ps.x, d.y);
            else sizeDelta = new Vector2(d.x, size - (amax.y - amin.y) * ps.y);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }
}
