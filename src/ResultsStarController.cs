/*
 * Animates one results star. StartAnimation resets the star to the start position, scale and alpha
 * set in the inspector. After delay it tweens the star to the origin, full scale and full alpha,
 * and plays a sound with particles partway through.
 */
using VallaNex;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ResultsStarController : MonoBehaviour
{

    public Transform star;
    public Vector2 startPosition;
    public float startScale;
    public float startAlpha;

    public float delay = 1.5f;
    public List<Image> starImages = new List<Image>();

    private ActionHandler actionHandler;
    public ParticleSystem particles;

    void Awake()
    {

    }

    /// <summary>
    /// Applies the same sprite to every listed image.
    /// </summary>
    public void SetSprite(Sprite sprite)
    {
        for (int i = 0; i < starImages.Count; i++)
        {
            starImages[i].sprite = sprite;
        }
    }

    public void StartAnimation(string soundID)
    {
        star.gameObject.SetActive(true);

        // Fetched on first use.
        if (actionHandler == null)
        {
            actionHandler = GetComponent<ActionHandler>();
        }

        // Clearing stops a previous run, so restarting the animation does not stack tweens.
        actionHandler.ClearActions();
        float animTime = 0.6f;

        star.localPosition = startPosition;
        star.GetComponent<Image>().color = new Color(1, 1, 1, startAlpha);
        star.localScale = new Vector3(startScale, startScale, startScale);
        actionHandler.Delay(delay).MoveTo(star.gameObject, Vector3.zero, animTime, Easing.EasingType.BOUNCE_OUT);
        actionHandler.Delay(delay).ScaleTo(star.gameObject, Vector3.one, animTime, Easing.EasingType.BOUNCE_OUT);
        actionHandler.Delay(delay).FadeTo(star.gameObject, 1, animTime, Easing.EasingType.LINEAR);
        // Fires 40% of the way into the 0.6 s tween, for example at 1.5 + 0.24 = 1.74 s with the
        // default delay.
        actionHandler.Delay(delay + animTime * 0.4f).Func(gameObject, gameObject =>
        {
            SoundManager.Instance.PlaySound(soundID);
            particles.Emit(20);
        });
    }

    public void HideStar()
    {
        star.gameObject.SetActive(false);
    }

    void Update()
    {

    }
}
