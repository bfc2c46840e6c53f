/// <summary>
/// Chest models. Placement chests are (ChestType)(2 - placement): first place GOLD, second
/// SILVER, third WOOD; lower placements get WOOD as well.
/// </summary>
public enum ChestType
{
	WOOD,
	SILVER,
	GOLD,
	SPECIAL,
	SACK,
	BONUS
}
