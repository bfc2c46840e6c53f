using UnityEngine;
using TMPro;

/// <summary>
/// Fills a bundle popup with its title and preformatted coin and diamond amounts.
/// </summary>
public class BundlePopupHelper : MonoBehaviour
{
	public TextMeshProUGUI titleText;
	public TextMeshProUGUI coinAmount;
	public TextMeshProUGUI diamondAmount;

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
	}

	public void SetInfo(string text, string coinAmount, string diamondAmount)
	{
		titleText.text = text;
		this.coinAmount.text = coinAmount;
		this.diamondAmount.text = diamondAmount;
	}
}
