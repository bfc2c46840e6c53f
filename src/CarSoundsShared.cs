/*
 * Holds the clip lists for boost, car hits, world hits and landings.
 */
using UnityEngine;
using System.Collections.Generic;

public class CarSoundsShared : MonoBehaviour
{
    public List<AudioClip> boost = new List<AudioClip>();
    public List<AudioClip> carHit = new List<AudioClip>();
    public List<AudioClip> worldHit = new List<AudioClip>();
    public List<AudioClip> landingHit = new List<AudioClip>();

    /// <summary>
    /// The integer Random.Range excludes Count, so any clip can be chosen; an empty list throws.
    /// </summary>
    public AudioClip GetRandomClip(List<AudioClip> list)
    {
        return list[Random.Range(0, list.Count)];
    }
}
