/*
 * Sizes three horizontal bars for one car stat: the base value, the range that upgrades can add up
 * to the maximum, and the part of that range already upgraded. A glow is shown when any upgrade
 * exists.
 */
using UnityEngine;

public class StatsItem : MonoBehaviour {
    public RectTransform baseImage;
    public RectTransform upgradeRangeImage;
    public RectTransform upgradeBar;

    public GameObject glow;

    public Color evenColor, oddColor;

	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void UpdateStats(float baseValue, float maxUpgrade, int upgrades, int upgradeCount) {
        // Values are fractions of the row width minus 4. With a width of 204, the usable width is
        // 200; base 0.4, max 0.7 and 2 of 4 upgrades give a base of 80, a range of 60 and a bar of
        // 30.
        float width = GetComponent<RectTransform>().rect.width - 4;
        float baseWidth = width * baseValue;
        baseImage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, baseWidth);

        upgradeRangeImage.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (maxUpgrade - baseValue) * width);
        float progressFrac = (upgrades) / (float)upgradeCount;
        upgradeBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (maxUpgrade - baseValue) * width * progressFrac);

        glow.SetActive(upgrades > 0);
    }
}
