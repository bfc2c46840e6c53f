using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Pages a horizontal ScrollRect on the same object: every child of the content is one page, and
/// after a drag the view glides to the nearest page.
/// </summary>
public class ScrollSnap : MonoBehaviour, IBeginDragHandler, IEndDragHandler
{
    public float lerpSpeed = 10f;

    ScrollRect scrollRect;
    int targetPage;
    bool dragging;
    bool lerping;

    static Vector3[] viewCorners = new Vector3[4];
    static Vector3[] rectCorners = new Vector3[4];

    void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
    }

    int PageCount
    {
        get { return scrollRect.content.childCount; }
    }

    int NearestPage()
    {
        if (PageCount < 2) return 0;
        return Mathf.Clamp(Mathf.RoundToInt(scrollRect.horizontalNormalizedPosition * (PageCount - 1)), 0, PageCount - 1);
    }

    /// <summary>
    /// While dragging, the page nearest to the view; otherwise the page the view settles on.
    /// </summary>
    public int GetTargetPage()
    {
        return dragging ? NearestPage() : targetPage;
    }

    public bool IsDragging()
    {
        return dragging;
    }

    public void LerpToPage(int page)
    {
        targetPage = Mathf.Clamp(page, 0, Mathf.Max(0, PageCount - 1));
        lerping = true;
        scrollRect.StopMovement();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = true;
        lerping = false;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        dragging = false;
        LerpToPage(NearestPage());
    }

    void Update()
    {
        if (lerping)
        {
            float to = PageCount < 2 ? 0f : (float)targetPage / (PageCount - 1);
            float pos = Mathf.Lerp(scrollRect.horizontalNormalizedPosition, to, Time.unscaledDeltaTime * lerpSpeed);
            // Snaps once close, as the Lerp approach would never arrive exactly.
            if (Mathf.Abs(pos - to) < 0.001f)
            {
                pos = to;
                lerping = false;
            }
            scrollRect.horizontalNormalizedPosition = pos;
        }
    }

    /// <summary>
    /// True when the rect overlaps the visible area horizontally.
    /// </summary>
    public bool IsVisible(RectTransform rect)
    {
        RectTransform view = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
        view.GetWorldCorners(viewCorners);
        rect.GetWorldCorners(rectCorners);
        return rectCorners[2].x > viewCorners[0].x && rectCorners[0].x < viewCorners[2].x;
    }
}
