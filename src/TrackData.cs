/*
 * Serializable per-track-type settings holding drift, normal and tire-mark colors plus friction,
 * acceleration and speed values. The copy constructor copies all eight fields from another
 * instance.
 */
using UnityEngine;

[System.Serializable]
public class TrackData
{
    public TrackType type;

    public Color driftColor1;
    public Color driftColor2;
    public Color normalColor;
    public Color tireMarkColor;

    public float friction = 1;
    public float acceleration = 1;
    public float speed = 1;

    public TrackData(TrackData other)
    {
        type = other.type;
        friction = other.friction;
        acceleration = other.acceleration;
        speed = other.speed;

        driftColor1 = other.driftColor1;
        driftColor2 = other.driftColor2;
        normalColor = other.normalColor;
        tireMarkColor = other.tireMarkColor;
    }
}
