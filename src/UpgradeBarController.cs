/*
 * Draws an upgrade progress bar: a glow stretched to the filled share of the parent width and a
 * row of pieces coloured as filled or empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UpgradeBarController : MonoBehaviour {

    public RectTransform glow;
    public Color upgradeColor;
    public Color emptyColor;

    public List<GameObject> upgradePieces = new List<GameObject>();

    // Use this for initialization
    void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}

    public void UpdateStats(float baseValue, float maxUpgrade, int upgrades, int upgradeCount)
    {
        float maxWidth = glow.parent.GetComponent<RectTransform>().rect.width;
        float upgradeStart = maxWidth * baseValue;

        // Upgrades beyond upgradeCount are clamped so the bar never overfills.
        if (upgrades > upgradeCount)
            upgrades = upgradeCount;

        float ratio = (float)upgrades / (float)upgradeCount;
        glow.gameObject.SetActive(upgrades > 0);
        // The glow width is the filled share plus 20, e.g. 3 of 5 on a 200-wide parent gives 140;
        // it is hidden at zero upgrades.
        glow.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, maxWidth * ratio + 20);




        Color c = Color.white;

        // Only the first upgradeCount pieces are shown.
        for (int i = 0; i < upgradePieces.Count; i++)
        {
            if (i < upgradeCount)
            {
                upgradePieces[i].SetActive(true);
                if (i < upgrades)
                {
                    c = upgradeColor;
                }
                else
                {
                    c = emptyColor;
                }

                upgradePieces[i].GetComponent<Image>().color = c;
            }
            else
            {
                upgradePieces[i].SetActive(false);
            }
        }        
    }
}
