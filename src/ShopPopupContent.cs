/*
 * Fills a shop popup's title, price text, item image and currency icon from the caller's values in
 * one SetInfo call.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ShopPopupContent : MonoBehaviour
{
	public TextMeshProUGUI shopPopupName;
	public TextMeshProUGUI shopCoinAmount;
	public Image shopPopupImage;
	public Image currencyImage;

	// Use this for initialization
	void Start ()
	{
	}

	// Update is called once per frame
	void Update ()
	{

	}

	public void SetInfo(string title, string coinAmount, Sprite itemImage, Sprite currencyIcon)
	{
		shopPopupName.text = title;
		shopCoinAmount.text = coinAmount;
		shopPopupImage.sprite = itemImage;
		currencyImage.sprite = currencyIcon;
	}
}
