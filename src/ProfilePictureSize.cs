/// <summary>
/// The name is part of the picture cache key, e.g. "12345SMALL".
/// </summary>
public enum ProfilePictureSize
{
	SMALL,
	LARGE
}
