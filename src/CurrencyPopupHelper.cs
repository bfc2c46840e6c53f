/*
 * Fills a popup's title, amount label and currency icon in one SetInfo call; the icon sprite is
 * looked up from the CurrencyManager singleton for the given currency type.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class CurrencyPopupHelper : MonoBehaviour
{
	public TextMeshProUGUI titleText;
	public TextMeshProUGUI currencyAmount;
	public Image currencyIcon;


	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}

	public void SetInfo(string text, string currencyAmount, CurrencyManager.CurrencyType currencyType)
	{
		titleText.text = text;
		this.currencyAmount.text = currencyAmount;
		currencyIcon.sprite = CurrencyManager.Instance.GetCurrencyIcon(currencyType);
	}
}
