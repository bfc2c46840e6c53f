/*
 * Sets up a popup showing a car skin: SetInfo writes the text, fixes the car preview's rotation,
 * initialises the skin item from a CarSkinDef and then requests a static render of the preview.
 */
using UnityEngine;
using TMPro;

public class PaintPopupHelper : MonoBehaviour
{
	public TextMeshProUGUI text;
	public SkinItemController skin;
	public CarPreviewController carPreview;

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	public void SetInfo(string upgradeText, CarSkinDef carSkin)
	{
		text.text = upgradeText;
		carPreview.SetFixedRotation(80);

		skin.InitSkin(carSkin.friendlyName, carSkin.price, 0, carSkin.baseColor, carSkin.patternSprite, carSkin.patternColor);
		skin.UpdateSkin(false, false, false);

		// Called last, after the rotation and skin have been set up.
		carPreview.GetComponent<RenderImageRaw>().SetStaticRender();
	}

	/// <summary>
	/// Picks which car and skin the preview shows, turning off ShowSelectedCar first.
	/// </summary>
	public void SetCar(string carName, int skinID)
	{
		carPreview.ShowSelectedCar = false;
		carPreview.UpdateCar(carName, skinID);
	}
}
