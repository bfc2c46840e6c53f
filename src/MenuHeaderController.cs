/*
 * Header buttons that open the shop on a chosen tab or open the profile menu. Each shop handler
 * writes the target ShopState into the static ShopTabController.openState, then asks
 * MenuStateController whether the shop may open, and only then sends an analytics event and opens
 * it.
 */
using UnityEngine;

public class MenuHeaderController : MonoBehaviour {
    public void OnSoftCurrency() {
        // The tab choice is stored before the CanOpen check, so it stays set even when the shop is
        // refused.
        ShopTabController.openState = ShopState.COINS;
        if (MenuStateController.Instance.CanOpen(MenuState.SHOP))
        {
            AnalyticsManager.Instance.SendEvent("Shop:Open:Coins");
            MenuStateController.Instance.OpenMenu(MenuState.SHOP);
        }
    }
    public void OnHardCurrency() {
        ShopTabController.openState = ShopState.DIAMONDS;
        if (MenuStateController.Instance.CanOpen(MenuState.SHOP))
        {
            AnalyticsManager.Instance.SendEvent("Shop:Open:Diamonds");
            MenuStateController.Instance.OpenMenu(MenuState.SHOP);
        }
    }
    public void OnChestUpgrades() {
        ShopTabController.openState = ShopState.KEYS;
        if (MenuStateController.Instance.CanOpen(MenuState.SHOP))
        {
            AnalyticsManager.Instance.SendEvent("Shop:Open:Keys");
            MenuStateController.Instance.OpenMenu(MenuState.SHOP);
        }
    }
    public void OnProfile()
    {
        ProfileData.ProfileToShow = null;
        if (MenuStateController.Instance.CanOpen(MenuState.PROFILE))
        {
            MenuStateController.Instance.OpenMenu(MenuState.PROFILE);
        }
    }
}
