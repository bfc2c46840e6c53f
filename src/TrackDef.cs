/*
 * A ScriptableObject asset describing a track: its name, lap count, AI opponents, ghost recordings
 * and optional tutorial. The private trackID is not saved with the asset and is set only through
 * SetTrackID.
 */
using UnityEngine;
using System.Collections.Generic;

public class TrackDef : ScriptableObject
{
	public enum TrackTutorial
	{
		NO_TUTORIAL = -1,
		TURNING = 0,
		BOOSTING = 2,
	}

	private int trackID;
	public string trackName;
	public int lapCount = 3;
	public List<AIDef> opponents = new List<AIDef>();
	public List<TextAsset> crownGhosts = new List<TextAsset>();
	public TrackTutorial tutorial = TrackTutorial.NO_TUTORIAL;
	
	public void SetTrackID(int id)
	{
		this.trackID = id;
	}

	public int GetTrackID()
	{
		return trackID;
	}
}
