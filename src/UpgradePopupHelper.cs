/*
 * Shows an upgrade popup: SetInfo sets the text, an optional XP label, the upgrade image and a
 * fixed-rotation static car preview.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UpgradePopupHelper : MonoBehaviour
{
	public TextMeshProUGUI text;
	public TextMeshProUGUI xpText;
	public Image upgradeImage;
	public CarPreviewController carPreview;

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	public void SetInfo(string upgradeText, Sprite upgradeSprite, int xp = 0)
	{
		text.text = upgradeText;
		// xpText is optional; with xp 50 it reads "+50xp".
		if (xpText != null)
		{
			xpText.text = "+" + xp.ToString() + "xp";
		}
		carPreview.SetFixedRotation(80);
		upgradeImage.sprite = upgradeSprite;

		carPreview.GetComponent<RenderImageRaw>().SetStaticRender();
	}

	/// <summary>
	/// Picks which car and skin the preview shows.
	/// </summary>
	public void SetCar(string carName, int skinID)
	{
		carPreview.ShowSelectedCar = false;
		carPreview.UpdateCar(carName, skinID);
	}
}
