/*
 * Plain holder for one contact result: point, normal, type, surface data, hit flag and distance.
 */
using UnityEngine;

public class ContactData
{
    public Vector3 point;
    public Vector3 normal;
    public int type;

    public TrackData data;
    public bool hit;
    public float distance;
}
