/// <summary>
/// Surface types. The value indexes TrackDataContainer.trackData, and the per-triangle ints in
/// TrackProperties hold these values; triangles not listed read as 0, NORMAL (off-road).
/// </summary>
public enum TrackType
{
	NORMAL,
	ASPHALT,
	GRAVEL,
	SNOW_OFFROAD,
	RESET,
	NONE,
	Track,
	Ghost
}
