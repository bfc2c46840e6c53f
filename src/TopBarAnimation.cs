/*
 * Fades a top bar in on an ease-in curve while sliding it from positionFrom to positionTo on an
 * ease-out curve, driven by one progress t from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopBarAnimation : BaseTransition
{
    public Vector2 positionFrom;
    public Vector2 positionTo;

    CanvasGroup canvasGroup;

    void Awake()
    {

    }

    public override void Animate(float t)
    {
        float eased = Mathf.Sin(t * Mathf.PI * 0.5f);
        float easedGraph = 1 + Mathf.Cos(t * Mathf.PI * 0.5f) * -1;

        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        canvasGroup.alpha = Mathf.Lerp(0, 1, easedGraph);
        GetComponent<RectTransform>().anchoredPosition = Vector2.Lerp(positionFrom, positionTo, eased);
    }
}
