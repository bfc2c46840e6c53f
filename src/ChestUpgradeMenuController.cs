/*
 * Menu whose back button returns to the MULTI menu state.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class ChestUpgradeMenuController : BaseMenuController {

    public override void OnBackButton() {
        MenuStateController.Instance.OpenMenu(MenuState.MULTI);
    }

}
