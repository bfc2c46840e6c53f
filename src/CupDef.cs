/*
 * Data asset naming a cup and listing its tracks in order; the career menu uses each list index as
 * the track ID.
 */
using System.Collections.Generic;
using UnityEngine;

public class CupDef : ScriptableObject
{
    public string cupName;
    public string description;
    public List<TrackDef> tracks = new List<TrackDef>();
}
