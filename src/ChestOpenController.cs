/*
 * Runs the chest reward screen. OpenChest resets state, loads the chest through a ChestHelper,
 * sets a title by the chest's source and after one second plays the appear animation, then either
 * claims an upgraded chest at once or offers the upgrade panel, whose handlers all end in
 * ClaimChest. ClaimChest asks the helper to claim and, when that callback runs, shows the item
 * count and tap prompt. Each tap calls ShowItemAnimation, which shows the next item and advances
 * currentItem; one call past the last item plays AnimateOut and invokes the completion callback.
 * Update enables the chest button only when the intro animation and the claim are both done and no
 * duplicate waits for conversion.
 */
using UnityEngine;
using VallaNex;
using VallaNex.Easing;
using UnityEngine.UI;
using System;
using I2.Loc;
using TMPro;
using System.Linq;

public class ChestOpenController : ActionBehaviour
{
	/// <summary>
	/// Index of the next item to show; it is also passed to GetDuplicateCount when the remaining
	/// count is computed.
	/// </summary>
	private int currentItem = 0;
	public Transform itemRoot;
	public Transform item;
	public Transform itemTarget;
	public Transform displayRoot;
	public Transform titleRoot;
	public GameObject tapText;
	public GameObject lockIcon;
	public GameObject upgradeRoot;
	public GameObject countRoot;
	public TextMeshProUGUI countText;
	public ChestHelper chestHelper { get; private set; }

	public bool WasLeagueGame { get; private set; }

	private Action callback;

	public ChestController chestController;

	/// <summary>
	/// Both must be true, with forceButton false, before Update makes the chest button
	/// interactable.
	/// </summary>
	private bool animationDone;
	private bool claimDone;

	public GameObject duplicateRoot;
	public TextMeshProUGUI duplicateAmount;
	/// <summary>
	/// Set while a duplicate skin or part is shown; only OnConvertButton clears it.
	/// </summary>
	private bool forceButton;

	public TextMeshProUGUI titleText;

	public static event Action OnAnimateIn;

	public GameObject trophyRender;
	public ChestItemDisplayController itemDisplay;

	public GameObject loadingIndicator;

	public static bool chestOpened = false;

	/// <summary>
	/// Layout position captured in Awake; ShowItemAnimation parks the panel off-screen at x -1000
	/// and restores this position when revealing an item.
	/// </summary>
	Vector3 displayRootPosition = Vector3.zero;

	private void Awake()
	{
		displayRootPosition = displayRoot.GetComponent<RectTransform>().anchoredPosition3D;
	}

	public bool OpenChest(Action onComplete, Action<string, string> onError, params string[] types)
	{
		//reset
		claimDone = false;
		animationDone = false;
		trophyRender.GetComponent<Button>().interactable = false;

		Debug.Log("OpenChest: " + string.Join(",", types));

		loadingIndicator.SetActive(false);
		item.gameObject.SetActive(false);
		currentItem = 0;
		WasLeagueGame = false;
		callback = onComplete;

		// A fresh helper per call carries onError; if LoadChest fails, onComplete runs at once and
		// false is returned without showing anything.
		chestHelper = new ChestHelper(onError);

		if (chestHelper.LoadChest(types))
		{
			actionHandler.ClearActions();

			gameObject.SetActive(true);

			//populate
			trophyRender.gameObject.SetActive(false);
			upgradeRoot.gameObject.SetActive(false);
			Debug.Log("Chest found");
			chestOpened = true;
			lockIcon.SetActive(!chestHelper.Chest.isUpgraded);

			var cSource = chestHelper.Chest.chestSource;
			// Maps the chest source to a localized title key; any source not listed gets
			// YOU_WON_CHEST.
			if (cSource == "career_sack")
			{
				titleText.text = ScriptLocalization.Get("REWARD_CAREER_CROWN");
			}
			else if (cSource == "career_chest")
			{
				titleText.text = ScriptLocalization.Get("REWARD_CAREER");
			}
			else if (cSource == "matchmaking")
			{
				titleText.text = ScriptLocalization.Get("REWARD_RANKED");
			}
			else if (cSource == "leagueUp")
			{
				titleText.text = ScriptLocalization.Get("REWARD_LEAGUE_UP");
			}
			else if (cSource == "levelUp")
			{
				titleText.text = ScriptLocalization.Get("REWARD_LEVEL_UP");
			}
			else if (cSource == "dailychallenge")
			{
				titleText.text = ScriptLocalization.Get("REWARD_DAILY_CHALLENGE");
			}
			else if (cSource == "bonus")
			{
				titleText.text = ScriptLocalization.Get("REWARD_BONUS");
			}
			else
			{
				titleText.text = ScriptLocalization.Get("YOU_WON_CHEST");
			}

			//show chest animation
			Singleton.Instance.actionHandler.Delay(1).Func(gameObject, go =>
			{
				Debug.Log("Start chest animations");
				// Evaluated when the delay fires, not when OpenChest is called: it needs a
				// matchmaking chest and a nonzero rank change.
				WasLeagueGame = LeagueProgressController.DeltaRank != 0 && chestHelper.Chest.chestSource == ChestHelper.MatchmakingChest;
				
				AnimateIn();
				ShowChestShowAnimation();
				// Already upgraded chests skip the offer; others show the upgrade panel 1.5
				// seconds later.
				if (chestHelper.Chest.isUpgraded)
				{
					ClaimChest();
				}
				else
				{
					ShowUpgrade();
				}
			});

			// Fires right away, a second before the chest actually animates in.
			OnAnimateIn?.Invoke();

			return true;
		}
		else
		{
			//no chest
			Debug.Log("Chest NOT found");
			onComplete();
			return false;
		}
	}

	private void AnimateIn()
	{
		SoundManager.Instance.PlaySound("CHEST_APPEAR");
		trophyRender.gameObject.SetActive(true);
		// Alpha is zeroed before the fade so the first frame does not show it at full opacity; it
		// fades in and shrinks from 1.25x to normal over 0.4 seconds.
		trophyRender.GetComponent<CanvasGroup>().alpha = 0;
		actionHandler.FadeTo(trophyRender, 0, 1, 0.4f, EasingType.SINE_OUT);
		actionHandler.ScaleTo(trophyRender, Vector3.one * 1.25f, Vector3.one, 0.4f, EasingType.SINE_OUT);
	}

	private void AnimateOut()
	{
		actionHandler.FadeTo(trophyRender, 0, 0.4f, EasingType.SINE_OUT);
		// Reverse of AnimateIn; when the scale finishes, the item panel is hidden, currentItem
		// reset, the OpenChest callback invoked and this object disabled.
		actionHandler.ScaleTo(trophyRender, Vector3.one, Vector3.one * 1.25f, 0.4f, EasingType.SINE_OUT).Func(gameObject, go =>
		{
			displayRoot.gameObject.SetActive(false);
			currentItem = 0;
			callback();
		}).Disable(gameObject);
	}

	public void ShowCarUnlocked()
	{
	}

	public void ShowItemAnimation()
	{
		// Reached once more after the last item; this ends the screen instead of showing anything.
		if(currentItem >= chestHelper.Chest.chestItems.Count)
		{
			AnimateOut();
			return;
		}


		SoundManager.Instance.PlaySound("CHEST_OPEN");

		var ci = chestHelper.Chest.chestItems[currentItem];

		if (ci.type == ChestItemType.GOLD)
		{
			//compute how much gold was before
			int preCoins = 0;
			// Sums duplicateValue of duplicate part items after this one and starts the coin
			// display from the balance minus that sum; a balance of 500 with two later duplicates
			// worth 50 each starts at 400.
			for (int i = currentItem + 1; i < chestHelper.Chest.chestItems.Count; i++)
			{
				var cic = chestHelper.Chest.chestItems[i];
				if(cic.type == ChestItemType.PART && !cic.isNew)
				{
					preCoins += cic.duplicateValue;
				}
			}

			var coins = CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT);
			itemDisplay.ShowCurrency(ScriptLocalization.Get("COINS"), ci.value, coins - preCoins, CurrencyManager.CurrencyType.SOFT);
		}
		else if (ci.type == ChestItemType.PREMIUM)
		{
			itemDisplay.ShowCurrency(ScriptLocalization.Get("DIAMONDS"), ci.value, CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD), CurrencyManager.CurrencyType.HARD);
		}
		else if (ci.type == ChestItemType.SKIN)
		{
			itemDisplay.ShowSkin(ci.carName, ci.value, ci.isNew);
			// A duplicate holds the button disabled through forceButton until OnConvertButton
			// runs, and that handler shows the next item itself.
			if (!ci.isNew)
			{
				//disable open button
				trophyRender.GetComponent<Button>().interactable = false;
				forceButton = true;
				duplicateRoot.SetActive(true);
				duplicateAmount.text = ci.duplicateValue.ToString();
			}
		}
		else if (ci.type == ChestItemType.PART)
		{
			// For parts, ci.value holds the part enum, not an amount.
			var pName = ScriptLocalization.Get(CarManager.Instance.GetPartName((CarManager.CarPart)ci.value).ToUpper());
			var carDef = CarManager.Instance.FindCar(ci.carName);
			var carDefName = ScriptLocalization.Get(carDef.carDisplayName);
			itemDisplay.ShowPart(ci.carName, (CarManager.CarPart)ci.value, carDefName + " " + pName, ci.isNew);
			if (!ci.isNew)
			{
				//disable open button
				trophyRender.GetComponent<Button>().interactable = false;
				forceButton = true;
				duplicateRoot.SetActive(true);
				duplicateAmount.text = ci.duplicateValue.ToString();
			}
		}
		currentItem++;
		//count us being the number remaining
		countText.text = (chestHelper.Chest.chestItems.Count - currentItem - chestHelper.Chest.GetDuplicateCount(currentItem)).ToString();

		if (currentItem >= chestHelper.Chest.chestItems.Count)
		{
			tapText.SetActive(false);
		}

        chestController.OpenChest();

        // Drops pending tweens before new ones are scheduled, so those from the previous item do
        // not keep running.
        actionHandler.ClearActions();

        if (tapText.activeInHierarchy)
        {
            actionHandler.FadeTo(tapText, 0, 0.5f, EasingType.SINE_OUT).Disable(tapText);
        }

        // Reparenting with world position kept places the item at itemRoot's origin while making
        // it a child of itemTarget, so the jump to local (0,0) travels from the chest to the
        // target.
        item.transform.SetParent(itemRoot, true);
        item.transform.localPosition = Vector3.zero;
        item.transform.SetParent(itemTarget, true);
        // After 0.15 seconds the item jumps for 0.7 seconds in an arc 30% of screen height high,
        // then hides; at 0.85 seconds, as the jump ends, the info panel pops in below.
        actionHandler.Delay(0.15f).Enable(item.gameObject).JumpTo(item.gameObject, new Vector3(0, 0), Screen.height * 0.3f, 0.7f, EasingType.SINE_IN_OUT).Disable(item.gameObject);

        displayRoot.gameObject.SetActive(true);
        displayRoot.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(-1000, 0, 0);

        actionHandler.Delay(0.85f).Func(gameObject, go =>
        {
			displayRoot.GetComponent<RectTransform>().anchoredPosition3D = displayRootPosition;
            // Starts squashed to 0.1 width and 0.8 height and scales to full size in 0.2 seconds.
            displayRoot.transform.localScale = new Vector3(0.1f, 0.8f, 1);
            actionHandler.Enable(displayRoot.gameObject).ScaleTo(displayRoot.gameObject, Vector3.one, 0.2f, EasingType.SINE_OUT);


            if (ci.type == ChestItemType.GOLD)
            {
                SoundManager.Instance.PlaySound("COINS_GAINED");
            }
            else if (ci.type == ChestItemType.PREMIUM)
            {
                SoundManager.Instance.PlaySound("DIAMONDS_GAINED");
            }
            else if (ci.type == ChestItemType.PART)
            {
                SoundManager.Instance.PlaySound("CAR_PART");
            }
        });
	}

	public void ShowChestShowAnimation()
	{
		animationDone = false;
		Debug.Log("ShowChestShowAnimation");
		//Career chest looks the same regardless of upgrade
		if(chestHelper.Chest.chestSource == ChestHelper.CareerChest)
		{
			chestController.ShowChest(ChestType.SACK);
		}
		else if(chestHelper.Chest.chestSource == "bonus")
		{
			chestController.ShowChest(ChestType.BONUS);
		}
		else
		{
			chestController.ShowChest(chestHelper.Chest.type);
		}

		//show chest animations
		var r = trophyRender.GetComponent<RectTransform>();
        // Centered first, so the chest appears mid-screen 60 units up.
        r.anchorMin = new Vector2(0.5f, 0.5f);
        r.anchorMax = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = new Vector2(0, 60);

        tapText.SetActive(false);
		countRoot.SetActive(false);
		actionHandler.Delay(1).Func(gameObject, go =>
		{
			var pos = r.localPosition;
            // The anchors move to the right edge while localPosition is restored, so the chest
            // does not jump; it then glides to -250 from that edge in one second, and only then is
            // animationDone set.
            r.anchorMin = new Vector2(1, 0.5f);
            r.anchorMax = new Vector2(1, 0.5f);
			r.localPosition = pos;
			var target = new Vector3(-250, 60, 0);

			actionHandler.MoveTo(trophyRender, target, 1, EasingType.SINE_OUT).Func(gameObject, go2 => 
			{
				animationDone = true;
			});
		});
	}

	public void Update()
	{
		// Recomputed every frame, so it overrides the interactable changes made in the other
		// methods.
		trophyRender.GetComponent<Button>().interactable = animationDone && claimDone && !forceButton;
	}

	public void ShowUpgrade()
	{
		Debug.Log("ShowUpgrade");
		actionHandler.Delay(1.5f).Func(gameObject, go =>
		{
			UpgradeAnimation();
		});
	}

	public void UpgradeAnimation()
	{
		Debug.Log("UpgradeAnimation");

		// Only bonus chests offer the video upgrade.
		bool canVideo = chestHelper.Chest.chestSource == "bonus";

		upgradeRoot.SetActive(true);
        upgradeRoot.GetComponent<ChestUnlockController>().Init(canVideo);
		upgradeRoot.GetComponent<CanvasGroup>().interactable = true;
		upgradeRoot.GetComponent<BaseTransition>().AnimateIn();
	}

	public void HideUpgrade()
	{
		Debug.Log("HideUpgrade");
		upgradeRoot.GetComponent<CanvasGroup>().interactable = false;
		upgradeRoot.GetComponent<BaseTransition>().AnimateOut();
		upgradeRoot.gameObject.SetActive(false);
	}

	public void OnUpgradeChest()
	{
		//upgrade cost found in "single" button
		var helper = EconomyHelper.GetChestBoost();
		// Upgrades only when the boost helper reports a value above 0; otherwise nothing happens
		// and the panel stays open.
		if (helper.getValue() > 0)
		{
			chestHelper.Chest.isUpgraded = true;
			ClaimChest();
		}
	}

	public void OnVideoCompleted()
	{
        upgradeRoot.GetComponent<ChestUnlockController>().UseVideo();

        chestHelper.Chest.isUpgraded = true;
		chestHelper.Chest.isVideoUpgrade = true;
		ClaimChest();
	}

	public void OnCancelChest()
	{
		// Declining marks the chest not upgraded, so ClaimChest shows the sack look.
		chestHelper.Chest.isUpgraded = false;
		ClaimChest();
	}

	public void OnSkipUpgrade()
	{
		ClaimChest();
	}

	public void OnConvertButton()
	{
		forceButton = false;
		duplicateRoot.SetActive(false);
		ShowItemAnimation();
	}

	public void ClaimChest()
	{
		Debug.Log("ClaimChest");

		// Career and unupgraded chests both show as sacks; the look is set before the claim
		// request is sent.
		if(chestHelper.Chest.chestSource == ChestHelper.CareerChest || !chestHelper.Chest.isUpgraded)
		{
			chestController.ShowChest(ChestType.SACK);
		}
		else if (chestHelper.Chest.chestSource == "bonus")
		{
			//new bonus type has new look, no upgrade
			chestController.ShowChest(ChestType.BONUS);
		}
		else
		{
			chestController.ShowChest(chestHelper.Chest.type);
		}

		HideUpgrade();
		loadingIndicator.SetActive(true);

		// Keeps the button disabled until the claim callback below runs.
		claimDone = false;

		Debug.Log("Chests before claim: " + EconomyHelper.LatestResponse.GetArray("chests"));
		chestHelper.ClaimChest(() =>
		{
			claimDone = true;
			Debug.Log("Chest claim done");
			lockIcon.SetActive(false);
			countRoot.SetActive(true);
			// The first count is the total minus GetDuplicateCount(0), the same formula
			// ShowItemAnimation uses with currentItem at 0.
			countText.text = (chestHelper.Chest.chestItems.Count - chestHelper.Chest.GetDuplicateCount(0)).ToString();
			tapText.SetActive(true);
			loadingIndicator.SetActive(false);
			Debug.Log("Chests after done: " + EconomyHelper.LatestResponse.GetArray("chests"));
		});
	}
}
