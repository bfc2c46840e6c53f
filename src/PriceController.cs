/*
 * Shows a price in its child TextMeshPro label, colored by whether CurrencyManager says the player
 * can afford it, and keeps the value for GetPrice.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PriceController : MonoBehaviour {
    public Color normalColor;
    public Color errorColor;
    private TextMeshProUGUI text;
    private int price;
	// Use this for initialization
	void Awake () {
    }

    void OnDestroy(){
    }
	// Use this for initialization
	void Start () {
	    
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    private void OnEnable() {
    }

    public int GetPrice(){
        return price;
    }

    public void UpdatePrice(CurrencyManager.CurrencyType type, int price) {
        // The label is looked up only on the first call and cached after that.
        if(text == null){
            text = GetComponentInChildren<TextMeshProUGUI>();
        }
        if( CurrencyManager.Instance.CanPurchase(type,price)){
            text.color = normalColor;
        }else{
            text.color = errorColor;
        }
        this.price = price;
        text.text = price.ToString();
    }
}
