/*
 * Sends the slider placement, truncated to an int, and the upgrade toggle to the test chest
 * endpoint. On success it refreshes the backend and then starts rewards on a RaceRewardsController
 * found in the scene; on failure it only logs.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJson;

public class ChestTester : MonoBehaviour
{
	public Text sliderLabel;
	public Slider placementSlider;
	public Toggle upgradeToggle;

	public void SliderValueChanged(float val)
	{
		sliderLabel.text = "Placement: " + (int)val;
	}

	public void OnButton()
	{
		var data = new JsonObject();
		data["placement"] = (int)placementSlider.value;
		data["isUpgraded"] = upgradeToggle.isOn;
		Backend.Instance.RequestJSON("/test/chest", data, 
			(resp)=>
			{
				if (!resp.success)
				{
					Debug.LogError("test chest error");
					return;
				}

				Backend.Instance.Refresh(
					(ok) =>
					{
						// yes, I know I'm doing it as a one liner...
						FindObjectOfType<RaceRewardsController>().StartRewards();
					});
			});
	}

}
