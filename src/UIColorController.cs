/*
 * Tints every CanvasRenderer under this object between its own colours and a dark blue-grey,
 * easing each frame toward a target set by AnimateIn or AnimateOut.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIColorController : MonoBehaviour
{
    Color startColor = Color.white;
    Color endColor = new Color(0.15f, 0.15f, 0.23f);

    CanvasRenderer[] graphicElements;
    Color[] originalColors;

    bool animate = false;
    float animT = 0;
    float animTTo = 0;

    float oldT = 0f;

    void Awake()
    {
        UpdateColors();
    }

    void Start()
    {

    }

    public void AnimateIn()
    {
        animate = true;
        animTTo = 1f;
    }

    public void AnimateOut()
    {
        animate = true;
        animTTo = 0f;
    }

    public virtual void Update()
    {
        if (animate)
        {
            // Eases in four times faster than out; unscaled time keeps it moving while the game's
            // time scale is zero.
            float animSpeed = Time.unscaledDeltaTime * 40f;
            if(animTTo <= 0)
            {
                animSpeed = Time.unscaledDeltaTime * 10f;
            }
            animT = Mathf.Lerp(animT, animTTo, animSpeed);

            if (Mathf.Abs(animT - animTTo) < 0.001f)
            {
                animT = animTTo;
                animate = false;
            }

            Animate(animT);
        }
    }

    public void UpdateColors()
    {
        // Snapshots the current colours as the tint base; renderers added or recoloured afterwards
        // need another call.
        graphicElements = GetComponentsInChildren<CanvasRenderer>();
        originalColors = new Color[graphicElements.GetLength(0)];

        for (int i = 0; i < graphicElements.GetLength(0); i++)
        {
            originalColors[i] = graphicElements[i].GetColor();
        }
    }

    public void Animate(float t)
    {
        // Calls where t moved less than 0.05 from the last applied value are skipped, so renderers
        // are rewritten only after larger steps.
        if (Mathf.Abs(oldT - t) < 0.05f)
            return;
        

        Color newColor = Color.Lerp(startColor, endColor, t);
        oldT = t;

        for (int i = 0; i < graphicElements.GetLength(0); i++)
        {
            // t = 0 leaves the originals unchanged; t = 1 multiplies them by endColor.
            graphicElements[i].SetColor(originalColors[i] * newColor);
        }
    }
}
