/*
 * Drives a UI button's look by blending a private copy of a ButtonState toward a target state each
 * frame. Pointer down targets the pressed state. Pointer up, enabling and Update target the normal
 * or inactive state, depending on Selectable.interactable, and Update leaves the pressed state
 * alone until release. Each frame DoAnimation advances a blend factor, ButtonState.Lerp moves the
 * copy, and UpdateButton applies its scale and tint to the Graphic and text children of
 * rootTransform, using the colors UpdateColors cached as the base.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System;

public class ButtonHelper : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public ButtonState normalState;
    public ButtonState pressedState;
    public ButtonState inactiveState;

	public float transitionSpeed = 5f;
	/// <summary>
	/// Used instead of transitionSpeed only when the target is normalState.
	/// </summary>
	public float transitionOutSpeed = 5f;
	
	public event System.Action onButtonDown, onButtonUp;

    public RectTransform rootTransform;

    private Graphic[] graphicElements;
    private TextMeshProUGUI[] texts;
    private Color[] originalColors;
    private Color[] originalTextColors;

    private ButtonState currentState;
    private ButtonState targetState;

    private Selectable item;

    private float t = 0;
    private bool animate;

    void Awake()
    {
        UpdateColors();
        // Lerp overwrites fields in place, so the blend runs on this copy and the normalState
        // asset is left unchanged; UpdateColors and this copy must both exist before UpdateButton
        // reads them.
        currentState = Instantiate(normalState);
        item = GetComponent<Selectable>();
        UpdateButton();

        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(() =>
            {
                SoundManager.Instance.PlayButtonSound();
            });
        }
    }
	
	public void UpdateColors()
	{
        graphicElements = rootTransform.GetComponentsInChildren<Graphic>();
        texts = rootTransform.GetComponentsInChildren<TextMeshProUGUI>();

        originalColors = new Color[graphicElements.GetLength(0)];
        originalTextColors = new Color[texts.GetLength(0)];

        for (int i = 0; i < graphicElements.GetLength(0); i++)
        {
            originalColors[i] = graphicElements[i].color;
        }

        for (int i = 0; i < texts.GetLength(0); i++)
        {
            originalTextColors[i] = texts[i].color;
        }
	}
	
	private void DoAnimation()
	{
        if (animate)
        {
            // Unscaled time keeps buttons animating while Time.timeScale is 0.
            float tAmt = Time.unscaledDeltaTime * transitionSpeed;

            if(targetState == normalState)
            {
                tAmt = Time.unscaledDeltaTime * transitionOutSpeed;
            }

            // Eases t toward 1: with speed 5 and a 0.02 s frame tAmt is 0.1, so t goes 0, 0.1,
            // 0.19, 0.271 and so on, and it snaps to 1 at 0.99 so the last Lerp lands exactly on
            // the target.
            t = Mathf.Lerp(t, 1f, tAmt);
            if (t >= 0.99f)
            {
                t = 1f;
                animate = false;
            }
            Animate(t);
        }
	}

    public virtual void Update()
    {
        DoAnimation();
		
		// While pressed, the target is held; otherwise it follows interactable, and SetTargetState
		// ignores repeats, so this per-frame call does not restart the blend.
		if(targetState != pressedState)
		{
			if(!item.interactable && targetState != inactiveState)
			{
				SetTargetState(inactiveState);
			}
			else if(item.interactable && targetState != normalState)
			{
				SetTargetState(normalState);
			}
		}

    }

    public void SetTargetState(ButtonState target, float t = 0)
    {
        if(target != null && targetState != target)
        {
            targetState = target;
            this.t = t;
            animate = true;
        }
    }

    public void OnPointerDown(PointerEventData e)
    {
		if(!item.interactable)
			return;
        if(onButtonDown != null) {onButtonDown();}
        SetTargetState(pressedState);
    }

    public void OnPointerUp(PointerEventData e)
    {
		if(!item.interactable)
			return;
        if(onButtonUp != null) {onButtonUp();}
        SetTargetState(normalState);
    }

    public void Animate(float t)
    {
        if(targetState != null && currentState != null)
        {
            currentState.Lerp(targetState, t);
            UpdateButton();
        }
    }

    public void OnEnable()
    {
        // Targets the normal state on re-enable and raises onButtonUp, unless the button is not
        // interactable.
        OnPointerUp(null);
    }

    private void UpdateButton()
    {
        rootTransform.localScale = new Vector3(currentState.scale, currentState.scale, currentState.scale);

        for (int i = 0; i < graphicElements.GetLength(0); i++)
        {
			// Component-wise multiply: a white bgColor leaves the cached colors unchanged, and a
			// bgColor alpha of 0.5 halves each element's alpha.
			graphicElements[i].color = originalColors[i] * currentState.bgColor;
        }

        for (int i = 0; i < texts.GetLength(0); i++)
        {
			texts[i].color = originalTextColors[i] * currentState.bgColor;
        }
    }
}
