/*
 * Fills one slot of a chest reward display with a car part, a car skin or a currency amount.
 * ShowPart and ShowSkin load the car into the preview under partRoot, fix its angle, render it to
 * a still image and hide the currency art. ShowCurrency hides that preview and shows the currency
 * icon and art instead. Update spins backEffect every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using TMPro;

public class ChestItemDisplayController : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI amountText;
    public Image currencyIconImage;
    public Image currencyImage;

    public Image partImage;

    public SkinItemController skinItem;

    public GameObject partRoot;

    public Transform backEffect;

    public float rotateSpeed;

    void Test()
    {
        partRoot.GetComponent<RenderImageRaw>().SetStaticRender();
    }


    public void ShowPart(string carName, CarManager.CarPart partType, string name, bool isNew)
    {
        partRoot.GetComponent<CarPreviewController>().UpdateCar(carName);
        partRoot.GetComponent<CarPreviewController>().SetFixedRotation(80);
        partRoot.GetComponent<RenderImageRaw>().SetStaticRender();

        partImage.gameObject.SetActive(true);
        skinItem.gameObject.SetActive(false);

        partImage.sprite = CarManager.Instance.GetPartSprite(partType);

        titleText.text = name;

        partRoot.SetActive(true);

        currencyImage.gameObject.SetActive(false);

        // A new item shows a green localized NEW in the amount text and hides the currency icon;
        // an owned one hides the title instead and leaves the amount text as it was.
        if (isNew)
        {
            currencyIconImage.gameObject.SetActive(false);
            amountText.text = "<color=green>" + I2.Loc.ScriptLocalization.Get("NEW") + "</color>";
        }
        else
        {
            titleText.gameObject.SetActive(false);
        }
    }
    public void ShowSkin(string carName, int skinID, bool isNew)
    {
        partRoot.GetComponent<CarPreviewController>().UpdateCar(carName, skinID);
        partRoot.GetComponent<CarPreviewController>().SetFixedRotation(80);
        partRoot.GetComponent<RenderImageRaw>().SetStaticRender();

        partImage.gameObject.SetActive(false);
        skinItem.gameObject.SetActive(true);

        var car = CarManager.Instance.FindCar(carName);
        var skin = car.GetSkin(skinID);
        skinItem.InitSkin(string.Empty, 0, skinID, skin.baseColor, skin.patternSprite, skin.patternColor);
        skinItem.UpdateSkin();

        titleText.text = I2.Loc.ScriptLocalization.Get(car.carDisplayName) + " skin: " + car.GetSkin(skinID).friendlyName;

        partRoot.SetActive(true);

        currencyImage.gameObject.SetActive(false);

        if (isNew)
        {
            currencyIconImage.gameObject.SetActive(false);
            amountText.text = "<color=green>" + I2.Loc.ScriptLocalization.Get("NEW") + "</color>";
        }
        else
        {
            titleText.gameObject.SetActive(false);
        }
    }

    public void ShowCurrency(string name, int add, int total, CurrencyManager.CurrencyType type)
    {
        partRoot.SetActive(false);

        // Turned back on here because ShowPart and ShowSkin hide the title for items that aren't
        // new.
        titleText.gameObject.SetActive(true);

        titleText.text = name;
        amountText.text = add.ToString();

        currencyIconImage.gameObject.SetActive(true);
        currencyIconImage.sprite = CurrencyManager.Instance.GetCurrencyIcon(type);

        currencyImage.gameObject.SetActive(true);
        currencyImage.sprite = CurrencyManager.Instance.GetCurrencySprite(type);
    }

    /// <summary>
    /// Only the preview is hidden; title, amount and currency images keep their state.
    /// </summary>
    public void Hide()
    {
        partRoot.SetActive(false);
    }
    public void Update()
    {
      // rotateSpeed is degrees per second about the z axis, scaled by frame time.
      backEffect.Rotate(new Vector3(0, 0, Time.deltaTime * rotateSpeed));
    }
}
