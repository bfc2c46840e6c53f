/*
 * Shop button that sells either a store product for real money or a conversion of hard currency
 * into another currency. Awake caches the reward amount. TryPurchase either hands off to the store
 * or, for a conversion, checks the hard balance, confirms in a popup and calls the economy
 * backend. Every frame, Update refreshes the price text and color, and UpdateInteractable enables
 * the button based on store readiness, purchases in the latest economy response and the
 * disableIfPurchased list.
 */
using I2.Loc;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class InappItemHelper : MonoBehaviour
{
    /// <summary>
    /// Raised with the hard price paid and the reward received after a successful conversion.
    /// </summary>
    public static Action<int, int> OnCoinConversion;

    public CurrencyManager.CurrencyType receiveCurrency;

    public string itemId;
    public string localizationInfoKey;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI priceText;
    public TextMeshProUGUI rewardText;

    public Color normalColor;
    public Color errorColor;

    public Image itemImage;

    public bool isRealMoney = true;
    public ButtonState alreadyPurchasedState;
    public GameObject disableAfterPurchase;

    /// <summary>
    /// If any of these IDs appears among past purchases, a conversion button is disabled.
    /// </summary>
    public List<string> disableIfPurchased = new List<string>();

    Button button;

    int reward;
    // Use this for initialization
    void Awake()
    {
        button = GetComponent<Button>();

        // The reward is read once, so later reward changes do not reach this instance.
        reward = InappHelper.Instance.GetReward(itemId, 100);
        if (rewardText != null)
        {
            rewardText.text = "" + reward;
        }
    }


    public void TryPurchase()
    {

        AnalyticsManager.Instance.SendEvent("Shop:Item:" + itemId + ":Click");

        if (isRealMoney)
        {
            Debug.Log("try purchase: " + itemId);
            InappHelper.Instance.TryPurchase(itemId);
        }
        else
        {
            int price = InappHelper.Instance.GetPrice(itemId);
            // convert hard to soft
            Sprite rewardIcon = CurrencyManager.Instance.GetCurrencyIcon(receiveCurrency);
            string rewText = "" + reward;
            // The timed key conversion shows an infinity sign at size 42 instead of a number.
            if (String.Compare(itemId, "keyConversionTimed") == 0)
            {
                rewText = "<size=42>∞</size>";
            }
            // The balance must cover the price before the popup opens; otherwise an error popup
            // appears and no backend call is made.
            if (CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD) >= price)
            {
                // enough funds, confirm conversion
                PopupController.Instance.ShowShopPurchase(price, rewText, I2.Loc.ScriptLocalization.Get("CONFIRM_PURCHASE"), titleText.text, itemImage.sprite, rewardIcon, ok =>
                {
                    if (ok)
                    {

                        EconomyHelper.CurrencyConversion(itemId, result =>
                        {
                            if (!result.success)
                            {
                                // purchase failed
                                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"));
                                Debug.LogError(result.json.ToString());
                            }
                            else
                            {
                                if (OnCoinConversion != null) {
                                    OnCoinConversion(price, reward);
                                }
                                SoundManager.Instance.PlaySound("PURCHASE");
                            }
                        });
                    }
                });

            }
            else
            {
                // no funds
                 
                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_CURRENCY"));
            }
        }

    }



    /// <summary>
    /// Set once the sold-out look is applied, so the button's inactive state is swapped only once.
    /// </summary>
    public bool inactiveSet;
    void Update()
    {
        UpdateInteractable();
        if (isRealMoney)
        {
            var p = InappHelper.Instance.GetProduct(itemId);
            if (p != null)
            {
                // Only non-consumables show sold out; consumables keep showing the store price.
                if (AlreadyPurchased() && IsNonConsumable())
                {
                    priceText.text = ScriptLocalization.Get("SOLD_OUT");
                }
                else
                {
                    priceText.text = p.metadata.localizedPriceString;
                }
            }
            else
            {
                // Shown while the store returns no product for this ID.
                priceText.text = "-";
            }


        }
        else
        {
            int price = InappHelper.Instance.GetPrice(itemId);
            // Tints the price with the error color when hard currency cannot cover it.
            if (CurrencyManager.Instance.CanPurchase(CurrencyManager.CurrencyType.HARD, price))
            {
                priceText.color = normalColor;
            }
            else
            {
                priceText.color = errorColor;
            }
            priceText.text = "" + price;

        }
    }

    public bool IsNonConsumable()
    {
        Product p = InappHelper.Instance.GetProduct(itemId);
        if (p != null && p.definition.type == ProductType.NonConsumable)
        {
            return true;
        }
        return false;
    }

    public bool AlreadyPurchased()
    {
        return CheckIfPurchased(itemId);
    }

    public bool ShouldEnable()
    {
        foreach (var s in disableIfPurchased)
        {
            if (CheckIfPurchased(s))
            {
                return false;
            }
        }
        // The plain key conversion is disabled while the chest boost reports an infinite value.
        if (itemId == "keyConversion" && EconomyHelper.GetChestBoost().infiniteValue)
        {
            return false;
        }
        return true;
    }

    public static bool CheckIfPurchased(string itemId)
    {
        // Exact, case-sensitive match against the purchases array of the most recent economy
        // response.
        var arr = EconomyHelper.LatestResponse.GetStringArray("purchases");
        for (int i = 0; i < arr.Length; i++)
        {
            if (arr[i] == itemId)
            {
                return true;
            }
        }
        return false;
    }

    public void UpdateInteractable()
    {
        if (button != null)
        {
            if (isRealMoney)
            {
                bool init = InappHelper.Instance.IsInitialized;
                // Real-money items need an initialized store and, if non-consumable, no earlier
                // purchase.
                bool canBuy = !(AlreadyPurchased() && IsNonConsumable());
                if (!canBuy && !inactiveSet)
                {
                    inactiveSet = true;
                    button.GetComponent<ButtonHelper>().inactiveState = alreadyPurchasedState;
                    if (disableAfterPurchase != null)
                    {
                        disableAfterPurchase.SetActive(false);
                    }
                }
                button.interactable = init && canBuy;
            }
            else
            {
                button.interactable = ShouldEnable();
            }

        }
    }


    public void ShowInfoPopup()
    {
        PopupController.Instance.ShowPlainText(titleText.text, ScriptLocalization.Get(localizationInfoKey));
    }
}
