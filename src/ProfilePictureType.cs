/// <summary>
/// Where a profile picture is loaded from: a Facebook ID, a social platform ID or a plain URL.
/// </summary>
public enum ProfilePictureType
{
	FACEBOOK,
	SOCIAL,
	HTTP
}
