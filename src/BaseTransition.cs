using System;
using UnityEngine;

/// <summary>
/// In/out transition: Update runs t from 0 to 1 after AnimateIn and back to 0 after AnimateOut,
/// passes it to Animate each frame, and calls onDone when t arrives. Unscaled time, so it also
/// runs while the game is paused. Nothing moves while the object is inactive.
/// </summary>
public abstract class BaseTransition : MonoBehaviour
{
    public float transitionTime = 0.2f;

    // Starts shown, so AnimateOut on an object that was never animated in still plays.
    float animT = 1f;
    float animTTo = 1f;
    bool animate = false;
    Action onAnimated;

    public abstract void Animate(float t);

    /// <summary>
    /// Always starts from 0; Animate(0) is applied at once so the first frame is not drawn fully in.
    /// </summary>
    public void AnimateIn(Action onDone = null)
    {
        animT = 0f;
        Animate(animT);
        Play(1f, onDone);
    }

    /// <summary>
    /// Goes back to 0 from wherever t is now.
    /// </summary>
    public void AnimateOut(Action onDone = null)
    {
        Play(0f, onDone);
    }

    void Play(float to, Action onDone)
    {
        animTTo = to;
        animate = true;
        onAnimated = onDone;
    }

    public virtual void Update()
    {
        if (animate)
        {
            animT = Mathf.MoveTowards(animT, animTTo, Time.unscaledDeltaTime / transitionTime);
            Animate(animT);

            if (animT == animTTo)
            {
                animate = false;
                Action done = onAnimated;
                onAnimated = null;
                if (done != null)
                {
                    done();
                }
            }
        }
    }
}
