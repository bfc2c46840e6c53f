/*
 * Keeps a scene-wide currency helper that maps currency types to icons and sprites. It reads coin
 * and diamond balances from EconomyHelper's latest reply.
 */
using UnityEngine;
using SimpleJson;

public class CurrencyManager : MonoBehaviour 
{
	public enum CurrencyType {
		SOFT,
		HARD,
		REAL,
		KEY
	}

	public static CurrencyManager Instance { get; private set; }

	public Sprite goldIcon;
	public Sprite diamondIcon;
	public Sprite keyIcon;
	public Sprite goldSprite;
	public Sprite diamondSprite;

	/// <summary>
	/// Only the first instance registers itself, and later ones leave Instance unchanged.
	/// </summary>
	void Awake() {
		if (Instance == null) {
			Instance = this;
		}
	}

	public Sprite GetCurrencySprite(CurrencyType type) {
		if (type == CurrencyType.HARD) {
			return diamondSprite;
		}

		return goldSprite;
	}

	public Sprite GetCurrencyIcon(CurrencyType type) {
		if (type == CurrencyType.HARD) {
			return diamondIcon;
		} else if(type == CurrencyType.KEY) {
			return keyIcon;
		}
		return goldIcon;
	}

	public bool CanPurchase(CurrencyType type, int cost) {
		return GetCurrencyAmount(type) >= cost;
	}

	/// <summary>
	/// Only HARD (diamonds) and SOFT (coins) have balances. REAL and KEY return 0, so CanPurchase
	/// passes for them only when the cost is 0 or less.
	/// </summary>
	public int GetCurrencyAmount(CurrencyType type) {
		if (type == CurrencyType.HARD) {
			return EconomyHelper.LatestResponse.GetInt ("diamonds");
		} else if(type == CurrencyType.SOFT) {
			return EconomyHelper.LatestResponse.GetInt ("coins");
		}
		return 0;
	}
}
