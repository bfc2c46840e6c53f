/*
 * Runs the car upgrade screen: on enable it refreshes rows for the selected car and may start the
 * purchase tutorial, and buying goes through a confirm popup, a local currency check and a server
 * call whose success refreshes every row.
 */
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UpgradeMenuController : BaseMenuController
{
    public TextMeshProUGUI upgradeCount;
    public CarSelectorSwap carSelector;
    public ScrollRect upgradeScroll;

    public List<UpgradeItemController> upgradeItems = new List<UpgradeItemController>();

    void OnEnable()
    {
        StoredCar car = CarManager.Instance.GetSelectedCar();

        // The chestOpened flag is consumed here and triggers one skin refresh on the selector.
        if (ChestOpenController.chestOpened)
        {
            ChestOpenController.chestOpened = false;
            carSelector.UpdateSkin();
        }
        UpdateItems();

        int leagueID = LeagueManager.Instance.GetCurrentLeagueID();
        int totalUpgrades = CarManager.Instance.GetTotalUpgradeCount(CarManager.Instance.GetSelectedCar().prefabName);
        bool lBfrom = PlayerPrefs.GetInt("skip_tutorial", 0) > 0;
        // The purchase tutorial shows only when skip_tutorial is not set, the starting car is
        // selected with no upgrades, TUTORIAL_CONFIRM is still 0 and track 0 has at least one
        // star.
        if (!lBfrom && CarManager.Instance.GetSelectedCar().prefabName == CarManager.startingCar && totalUpgrades == 0 && (int)CloudPlayerPrefs.Instance.GetInt("TUTORIAL_CONFIRM", 0) == 0 && CareerMenuController.GetTrackStars(0) > 0)
        {
            MenuTutorialController.Instance.ShowTutorial("TUTORIAL_PURCHASE", 0.35f);
        }
    }

    public void UpdateItems()
    {
        int levelUpgradeCount = 0;
        int levelUpgradeCountMax = 0;
        for (int i = 0; i < upgradeItems.Count; i++)
        {
            StoredCar storedCar = CarManager.Instance.GetSelectedCar();

            CarUpgradeManager.UpgradeData upgradeData = CarUpgradeManager.Instance.GetUpgradeData(storedCar, upgradeItems[i].upgradeType);

            // Counts are summed over all rows for the total line, e.g. 2 + 0 + 1 of 5 + 5 + 5
            // gives "3/15".
            levelUpgradeCount += upgradeData.count;
            levelUpgradeCountMax += upgradeData.countTotal;

            // The buy button stays while any level remains; a maxed row shows its badge instead.
            bool showButton = upgradeData.count < upgradeData.countTotal;
            upgradeItems[i].SetInfo(storedCar, CarUpgradeManager.Instance.GetUpgradePrice(storedCar, upgradeItems[i].upgradeType), showButton);
        }

        if(upgradeCount != null)
            upgradeCount.text = ScriptLocalization.Get("UPGRADE_COUNT") + ": " + levelUpgradeCount + "/" + levelUpgradeCountMax;
    }

    public void OnBuyUpgrade(GameObject sender)
    {
        // The sender must carry an UpgradeItemController; its price and type drive the purchase.
        UpgradeItemController ub = sender.GetComponent<UpgradeItemController>();

        PopupController.Instance.ShowUpgradePurchase(ub.upgradeHeader.text, ub.upgradeImage.sprite, ub.priceController.GetPrice(), (bool ok) =>
            {
                if (ok)
                {
                    // The affordability check runs only after confirmation, against the price on
                    // the row at that moment.
                    if (CurrencyManager.Instance.CanPurchase(CurrencyManager.CurrencyType.SOFT, ub.priceController.GetPrice()))
                    {
                        // The server gets the car's prefab name and the upgrade type as an int;
                        // local state changes only in the success callback.
                        EconomyHelper.Upgrade(CarManager.Instance.GetSelectedCar().prefabName, (int)ub.upgradeType, (Backend.JsonResponse result) =>
                        {
                            if(!result.success)
                            {
                                PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"));
                                Debug.LogError(result.json.ToString());
                            }
                            else
                            {
                                SoundManager.Instance.PlaySound("UPGRADE");
                                CarUpgradeManager.UpgradeDone(ub.upgradeType, ub.priceController.GetPrice());

                                CarUpgradeManager.UpgradeData data = CarUpgradeManager.Instance.GetUpgradeData(CarManager.Instance.GetSelectedCar(), ub.upgradeType);

                                // After the first SPEED upgrade of the starting car, the scroll is
                                // re-enabled and the career page opens, then the rows refresh.
                                if(ub.upgradeType == CarUpgradeManager.UpgradeType.SPEED && CarManager.Instance.GetSelectedCar().prefabName == CarManager.startingCar && data.count == 1)
                                {
                                    upgradeScroll.enabled = true;
                                    MenuStateController.Instance.OpenMenu(MenuState.CAREER_PAGE);
                                }

                                UpdateItems();
                            }                            
                        });

                        // This log runs as soon as the request is sent, not when the response
                        // arrives.
                        Debug.Log("upgrade: " + ub.upgradeType.ToString() + " car: " + CarManager.Instance.GetSelectedCar().prefabName);                        

                    }
                    else
                    {
                        PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_CURRENCY"));
                    }
                }
            });
    }
}
