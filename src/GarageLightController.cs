/*
 * Fades and scales a sprite-based light by how directly it faces a target, fades it out while a
 * physics line to the target is blocked, and keeps rotateRoot pointed at the target. Colors cached
 * in Start are multiplied by the fade value, and the uniform scale is set to the size value.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GarageLightController : MonoBehaviour
{
    private SpriteRenderer[] renderers;
    private Color[] originalColors;

    public Transform target;
    public Transform rotateRoot;

    public AnimationCurve angleSize;
    public AnimationCurve angleFade;

    private float fadeT;
    private float sizeT;
    private bool wasHidden = false;

    private float revealTimer = 0f;

    void Start()
    {
        renderers = GetComponentsInChildren<SpriteRenderer>();
        var temp = new List<Color>();
        for (int i = 0; i < renderers.Length; ++i)
        {
            temp.Add(renderers[i].color);
        }
        originalColors = temp.ToArray();
    }

    void LateUpdate()
    {
        // True when no collider lies between this object and the target.
        var result = !Physics.Linecast(transform.position, target.position);

        if (result)
        {
            var angle = GetAngle();
            // An angle of 0 maps to t 1 and 180 maps to t 0, so 45 degrees gives 0.75 before the
            // curves reshape it.
            float t = 1 - Mathf.Clamp01(angle / 180f);
            if(wasHidden)
            {
                revealTimer += Time.deltaTime;
                if(revealTimer > 1f)
                {
                    wasHidden = false;
                }

                var tFade = angleFade.Evaluate(t);
                var tSize = angleSize.Evaluate(t);

                // After a blocked spell the values ease back in: the Lerp factor grows with
                // revealTimer and gives the plain curve values once it passes 1 second.
                fadeT = Mathf.Lerp(fadeT, tFade, revealTimer);
                sizeT = Mathf.Lerp(sizeT, tSize, revealTimer);
            }
            else
            {
                fadeT = angleFade.Evaluate(t);
                sizeT = angleSize.Evaluate(t);
            }
        }
        else
        {
            revealTimer = 0f;
            wasHidden = true;
            fadeT = Mathf.Lerp(fadeT, 0f, Time.deltaTime * 5f);
            sizeT = Mathf.Lerp(sizeT, 0f, Time.deltaTime * 5f);
        }

        for (int i = 0; i < renderers.Length; ++i)
        {
            renderers[i].color = originalColors[i] * fadeT;
        }

        transform.localScale = Vector3.one * sizeT;

        rotateRoot.rotation = Quaternion.LookRotation((target.position - transform.position).normalized);
    }

    public float GetAngle()
    {
        // Flattening both vectors compares only horizontal headings; 0 means the light's back
        // faces the way the target faces.
        var forward = -transform.forward;
        forward.y = 0f;

        var targetForward = target.forward;

        targetForward.y = 0f;

        return Vector3.Angle(forward, targetForward);
    }
}
