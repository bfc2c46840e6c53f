/*
 * Shop tab bar whose tabs are pages of a ScrollSnap. On the first LateUpdate after enabling, it
 * opens the tab whose ShopState matches the static openState. After that, when the scroll settles
 * on another page and is not being dragged, it moves the selection marker to that page's tab.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class ShopTabController : TabController {
    /// <summary>
    /// Set by other menus before they open the shop, and read only on the first LateUpdate after
    /// each enable.
    /// </summary>
    public static ShopState openState = ShopState.NONE;
    public ScrollSnap testScroll;
    public List<GameObject> tabContent = new List<GameObject>();
    protected override void OnEnable() {
        base.OnEnable();
    }
    protected override void LateUpdate() {
        if (!init) {
            currentTabIndex = GetButtonIndex(openState);
            Canvas.ForceUpdateCanvases();
            OnTabButton(tabButtons[currentTabIndex].rectTransform, currentTabIndex);
            init = true;
        }

        int p = testScroll.GetTargetPage();
        if(p!= currentTabIndex && !testScroll.IsDragging())
        {
            Debug.Log("change stuff");
            currentTabIndex = p;
            SetSelection(tabButtons[currentTabIndex].rectTransform);
        }
    }

    public int GetButtonIndex(ShopState state) {
        for (int i = 0; i < tabButtons.Length; i++) {
            if (tabButtons[i].shopState == state) {
                return i;
            }
        }
        // Falls back to the first tab when no button has that state.
        return 0;
    }
    public ShopState GetButtonShopState(int index) {
        if (tabButtons != null) {
            index = Mathf.Clamp(index, 0, tabButtons.Length - 1);
            return tabButtons[index].shopState;
        }
        return ShopState.RECOMMENDED;
    }
    public override void OnTabButton(RectTransform button, int index)
    {
        currentTabIndex = index;
        testScroll.LerpToPage(index);
        SetSelection(button);
    }
}
