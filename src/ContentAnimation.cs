/*
 * Fades a UI element in along an ease-in curve while its scale eases out from startScale to 1,
 * both driven by one progress value t running from 0 to 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class ContentAnimation : BaseTransition
{
    public float startScale = 1.2f;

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
        transform.localScale = Vector3.Lerp(Vector3.one * startScale, Vector3.one, eased);
    }
    
}
