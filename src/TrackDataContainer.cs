using UnityEngine;

/// <summary>
/// The surface settings, indexed by (int)TrackType.
/// </summary>
public class TrackDataContainer : ScriptableObject
{
    public TrackData[] trackData;
}
