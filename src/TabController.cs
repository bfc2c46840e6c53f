/*
 * Tab bar support. TabController collects its TabButton children in Awake, numbers them by order,
 * and moves a shared highlight to the chosen tab while recoloring every label. The initial
 * selection waits for the first LateUpdate after enabling, after a forced canvas update.
 * MenuTabController maps tabs to menu states and opens menus.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJson;
using System;

[System.Serializable]
public class MenuItemEnabler {
    [SerializeField]
    public GameObject menuItem;
    [SerializeField]
    public bool enable;

    public void Set() {
        menuItem.SetActive(enable);
    }
}

public class MenuTabController : TabController
{
    protected override void OnEnable() {
        base.OnEnable();
    }
    protected override void LateUpdate() {
        if (!init) {
            // On the first late update the starting tab is taken from the current menu state, and
            // the base class then applies it.
            currentTabIndex = GetButtonIndex(MenuStateController.Instance.GetMenuState());
        }
        base.LateUpdate();
    }

    public int GetButtonIndex(MenuState state) {
        if (tabButtons != null) {
            for (int i = 0; i < tabButtons.Length; i++) {
                if (tabButtons[i].menuState == state) {
                    return i;
                }
            }
        }
        return 0;
    }
    public MenuState GetButtonMenuState(int index) {
        if (tabButtons != null) {
            index = Mathf.Clamp(index, 0, tabButtons.Length - 1);
            return tabButtons[index].menuState;
        }
        return MenuState.MAINMENU;
    }

    public void SelectTabButtonMenu(MenuState state) {
        int index = GetButtonIndex(state);
        SelectTabButton(index);
    }

    public override void OnTabButton(RectTransform button, int index) {
        MenuState menu = GetButtonMenuState(index);
        // The highlight moves only when the menu may open; a refused tab leaves the selection as
        // it was.
        if (MenuStateController.Instance.CanOpen(menu)){
            Debug.Log("open menu state: " + menu);
            if (menu == MenuState.SHOP)
            {
                AnalyticsManager.Instance.SendEvent("Shop:Open:Tab");
                ShopTabController.openState = ShopState.RECOMMENDED;
            }
            SetSelection(button);
            MenuStateController.Instance.OpenMenu(menu);
        }
    }
}

public class TabController : MonoBehaviour {
    public RectTransform selected;
    protected TabButton[] tabButtons;
    public Color selectedColor;
    public Color inactiveColor;
    /// <summary>
    /// False after each enable until the first LateUpdate applies the selection; subclasses test it
    /// to run their own first-frame setup.
    /// </summary>
    protected bool init;

    protected int currentTabIndex;
    public Action<int> onTabButton;

    void Awake() {
        // Index follows the order of the children in the hierarchy and is what OnTabButton
        // receives back.
        tabButtons = GetComponentsInChildren<TabButton>();
        for (int i = 0; i < tabButtons.Length; i++) {
            tabButtons[i].index = i;
        }
    }
    protected virtual void OnEnable() {
        init = false;
    }

    protected virtual void LateUpdate()
    {
        if (!init)
        { 
            // Layout is forced first so the anchoredPosition and sizeDelta read by SetSelection
            // are current.
            Canvas.ForceUpdateCanvases();
            SelectTabButton(currentTabIndex);
            init = true;
        }
    }

    public void SelectTabButton(int index) {
        if (tabButtons != null) {
            for (int i = 0; i < tabButtons.Length; i++) {
                if (index == i) {
                    currentTabIndex = i;
					SetSelection(tabButtons[i].rectTransform);
				}
			}
		}

    }

    public virtual void OnTabButton(RectTransform button, int index)
    {
        SetSelection(button);
        if (onTabButton != null) {
            onTabButton(index);
        }
    }

    public void SetSelection(RectTransform target) {
        // The marker takes the target's x position and width but keeps its own y; a tab at x 200
        // with width 150 puts the marker at x 200, 150 wide.
        selected.anchoredPosition = new Vector2(target.anchoredPosition.x, selected.anchoredPosition.y);
        selected.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, target.sizeDelta.x);

        for (int i = 0; i < tabButtons.Length; i++) {
            // The target must have a TabButton; labels are compared by component, so a
            // RectTransform from outside this bar leaves every label inactive.
            tabButtons[i].text.color = tabButtons[i] == target.GetComponent<TabButton>() ? selectedColor : inactiveColor;
            tabButtons[i].GetComponent<ButtonHelper>().UpdateColors();
        }
    }
}

public class TabButton : MonoBehaviour {
    [HideInInspector]
    public int index;
    public MenuState menuState;
    public ShopState shopState;
    private TabController parentController;
    public TMPro.TextMeshProUGUI text;
    [HideInInspector]
    public RectTransform rectTransform;
    void Awake() {
        parentController = GetComponentInParent<TabController>();
        rectTransform = GetComponent<RectTransform>();
    }
    void Start() {

    }
    void Update() {
    }
    public void OnClick() {
        // Forwards to the nearest TabController above it, found in Awake, so a subclass's
        // OnTabButton override handles the click.
        parentController.OnTabButton(GetComponent<RectTransform>(), index);
    }
}
