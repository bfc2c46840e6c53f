/*
 * Shows the chest boost's current count or an infinity sign, plus a countdown, every frame. When a
 * timed infinite boost has just run out, Update clears the infinite flags on the fetched boost,
 * asks Backend to refresh, and leaves the display as it was until the refresh callback clears
 * refreshing.
 */
using UnityEngine;
using TMPro;

public class ChestBonusController : MonoBehaviour
{
    public TextMeshProUGUI timeLeft;
    public TextMeshProUGUI boostCount;

    bool refreshing = false;

    void Update()
    {
        var boost = EconomyHelper.GetChestBoost();

        double infEnd = (boost.infiniteEnds - System.DateTime.Now).TotalSeconds;
        // Acts only when the end passed within the last 300 seconds; an end older than that is
        // left alone.
        if (boost.infiniteValue && boost.isInfiniteTimed && infEnd <= 0 && infEnd > -300)
        {
            boost.infiniteEnds = System.DateTime.MaxValue;
            boost.infiniteValue = false;

            refreshing = true;

            Backend.Instance.Refresh((result) =>
            {
                refreshing = false;
            });
        }

        UpdateValue();
    }

    void UpdateValue()
    {
        if (refreshing)
            return;

        var boost = EconomyHelper.GetChestBoost();
        int currentValue = boost.getValue();

        if (boost.infiniteValue)
        {
            boostCount.text = "<size=42>∞</size>";
        }
        else
        {
            boostCount.text = currentValue + "/" + boost.maxValue;
        }

        // Below the cap, e.g. 2 of 5, the panel shows time until the next one; a timed infinite
        // boost shows time until it ends; otherwise the panel is hidden.
        if ((!boost.infiniteValue && currentValue < boost.maxValue))
        {
            timeLeft.transform.parent.gameObject.SetActive(true);

            timeLeft.text = string.Format(I2.Loc.ScriptLocalization.Get("NEXT_IN"), Utils.HumanTime(boost.getTimeLeft(), false, false));

            return;
        }

        if ((boost.infiniteValue && boost.isInfiniteTimed))
        {
            timeLeft.transform.parent.gameObject.SetActive(true);

            timeLeft.text = string.Format(I2.Loc.ScriptLocalization.Get("ENDS_IN"), Utils.HumanTime((int)(boost.infiniteEnds - System.DateTime.Now).TotalSeconds, false, false));

            return;
        }

        timeLeft.transform.parent.gameObject.SetActive(false);
    }
}
