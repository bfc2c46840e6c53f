/*
 * Holds values a button blends between; Lerp overwrites this instance's fields, moving each toward
 * lerpTo by t, so a t of 1 copies lerpTo exactly.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class ButtonState : ScriptableObject
{

    public Color bgColor;
    public float angle;
    public Vector2 size;
    public float scale;

    public void Lerp(ButtonState lerpTo, float t)
    {
        bgColor = Color.Lerp(bgColor, lerpTo.bgColor, t);
        angle = Mathf.Lerp(angle, lerpTo.angle, t);
        size = Vector2.Lerp(size, lerpTo.size, t);
        scale = Mathf.Lerp(scale, lerpTo.scale, t);
    }
}
