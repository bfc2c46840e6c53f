/// <summary>
/// What a chest item gives.
/// </summary>
public enum ChestItemType
{
	GOLD,
	PREMIUM,
	PART,
	SKIN,
	FREE_POINTS
}
