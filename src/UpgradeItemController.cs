/*
 * Fills one upgrade row for a car: purchase button or maxed-out badge, price, progress bar, level
 * header and, while upgrades remain, the gain of one step.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UpgradeItemController : MonoBehaviour
{
    public Image upgradeImage;
    public TextMeshProUGUI upgradeHeader;
    public CarUpgradeManager.UpgradeType upgradeType;
    public UpgradeBarController upgradeBar;
    public PriceController priceController;

    public GameObject normalButton;
    public GameObject maxedOut;

    public TextMeshProUGUI description;

    public string headerPrefix = string.Empty;
    public string upgradeAttribute = string.Empty;

    public void SetInfo(StoredCar car, int price, bool button)
    {
        normalButton.SetActive(button);
        maxedOut.SetActive(!button);
        priceController.UpdatePrice(CurrencyManager.CurrencyType.SOFT, price);
        CarUpgradeManager.UpgradeData data = CarUpgradeManager.Instance.GetUpgradeData(car, upgradeType);
        upgradeBar.UpdateStats(data.defaultValue, data.maxValue, data.count, data.countTotal);

        // The header shows the next level, one above the count already bought.
        upgradeHeader.text = ScriptLocalization.Get(headerPrefix) + " " + ScriptLocalization.Get("LEVEL") +" "+ (data.count + 1);

        // When no upgrades remain the description is left unchanged.
        if (data.count < data.countTotal)
        {
            // upgradeExperience is computed here but not used.
            int upgradeExperience = (int)(price * CloudPlayerPrefs.SharedInstance.GetFloat("upgradeExperiencePerGold", 1f));
            float fromV = data.defaultValue;

            // One step is 1/countTotal of the way from default to max, shown as a percentage of
            // the default; e.g. default 100, max 150 and 5 steps give 110, so "+10.0%".
            float toV = Mathf.Lerp(data.defaultValue, data.maxValue, 1f / (float)(data.countTotal));

            float percentual = toV / fromV;
            float glow = (percentual - 1f) * 100;
            description.text = "<color=white>"+ ScriptLocalization.Get(upgradeAttribute) + "</color><color=#00FF00FF><size=26>\n" + string.Format(" +{0:0.0}", glow) + "%</size></color>";
        }

        normalButton.GetComponent<ButtonHelper>().UpdateColors();
    }
}
