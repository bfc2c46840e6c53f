/// <summary>
/// Shop tabs; NONE opens the first tab.
/// </summary>
public enum ShopState
{
	NONE,
	RECOMMENDED,
	COINS,
	DIAMONDS,
	KEYS
}
