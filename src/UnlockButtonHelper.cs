/*
 * Shows a part-unlock button in one of two looks: with a check icon in the inactive state, or with
 * a price tag showing cost in the normal state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UnlockButtonHelper : ButtonHelper {

    public CurrencyManager.CurrencyType currencyType;
    public GameObject checkIcon;

    public GameObject priceTag;

    public CarManager.CarPart partType;
    public Image icon;


    public int cost {
        get;
        private set;
    }
    private void Start() {
    }


    public void Set(bool active, int cost) {
        this.cost = cost;
        // When active is true, the button can't be clicked, the price is hidden and the check
        // shows. The price text is set either way.
        GetComponent<Button>().interactable = !active;
        priceTag.SetActive(!active);
        checkIcon.SetActive(active);
        priceTag.GetComponentInChildren<TextMeshProUGUI>(true).text = cost.ToString();
        if(active) {
            SetTargetState(inactiveState, 0);
        }
        else {
            SetTargetState(normalState, 0);
        }
    }


}
