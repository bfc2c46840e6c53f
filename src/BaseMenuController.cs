using System;
using UnityEngine;

/// <summary>
/// Base of every menu screen that MenuStateController opens and closes. A menu fades in through
/// the CanvasGroup on its object, if it has one, and hides itself when it has animated out.
/// </summary>
public class BaseMenuController : BaseTransition
{
    /// <summary>
    /// I2 term of the title shown in the window title bar.
    /// </summary>
    public string menuTitle;

    public GameObject contentWindow;

    CanvasGroup canvasGroup;

    /// <summary>
    /// The back press is consumed here, so only one open menu acts on it.
    /// </summary>
    public override void Update()
    {
        base.Update();

        if (MenuStateController.BackButtonPressed)
        {
            OnBackButton();
        }
    }

    /// <summary>
    /// Goes one step back along the menu path.
    /// </summary>
    public virtual void OnBackButton()
    {
        MenuStateController.Instance.PreviousMenu();
    }

    /// <summary>
    /// The menu is deactivated before onDone runs, so onDone may open the next one.
    /// </summary>
    public new void AnimateOut(Action onDone)
    {
        base.AnimateOut(() =>
        {
            gameObject.SetActive(false);
            if (onDone != null)
            {
                onDone();
            }
        });
    }

    public override void Animate(float t)
    {
        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = t;
        }
    }
}
