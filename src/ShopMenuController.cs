/*
 * Runs the shop screen and shows how many free-diamond videos remain. UpdateRemaining runs on
 * enable, and again when the FreeDiamonds request answers after a completed video. It shows
 * openRoot or closedRoot and fills in the remaining count and the shared reward value. Purchase
 * events are subscribed in Awake and unsubscribed in OnDestroy.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Purchasing;
using static Backend;
using UnityEngine.UI;

public class ShopMenuController : BaseMenuController
{
	public ScrollRect scroll;
	public TextMeshProUGUI rewardLabel;
	public TextMeshProUGUI remainingText;
	public GameObject openRoot, closedRoot;

	public void SetScrollPosition(float pos)
	{
		// Normalized vertical position, where 0 is the bottom and 1 is the top.
		scroll.normalizedPosition = new Vector2(0, pos);
	}

	public void Awake()
	{
		InappHelper.OnPurchase += InappHelper_OnPurchase;
	}

	public void OnDestroy()
	{
		InappHelper.OnPurchase -= InappHelper_OnPurchase;
	}

	void InappHelper_OnPurchase(Product product, bool validated)
	{
		if(validated)
		{
		}
	}

	public void OnEnable()
	{
		UpdateRemaining();
	}

	public void OnFreeVideoCompleted()
	{
		EconomyHelper.FreeDiamonds(delegate(JsonResponse json)
		                           {
			OnDiamondsReceived(json);
		});
	}

	public void OnDiamondsReceived(JsonResponse json)
	{
		UpdateRemaining();
	}

	public void UpdateRemaining()
	{
		int remaining = EconomyHelper.GetFreeDiamonds().getValue();
		bool enable = remaining > 0;

		openRoot.SetActive(enable);
		closedRoot.SetActive(!enable);

		if(enable)
		{
			// The localized REMAINING text is a format string, and the count fills its {0} slot.
			string remainingStr = string.Format(I2.Loc.ScriptLocalization.Get("REMAINING"), remaining);
			remainingText.text = remainingStr;
			rewardLabel.text = CloudPlayerPrefs.SharedInstance.GetInt("videoReward", 0).ToString();
		}
	}
}
