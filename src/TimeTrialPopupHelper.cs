/*
 * Shows a time-trial highscore: SetInfo stores the score, shows its time and renders its car and
 * skin as a static preview. Race and Watch start a ghost run for the score, Watch passing true,
 * and first fetch metadata when the metadata, ghost or upgrades are missing.
 */
using UnityEngine;
using TMPro;

public class TimeTrialPopupHelper : MonoBehaviour
{
	public CarPreviewController carPreview;
	public TextMeshProUGUI time;
	private Highscore score;

	// Use this for initialization
	void Start ()
	{
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	public void SetInfo(Highscore score, string time)
	{
		this.score = score;
		this.time.text = time;
		carPreview.SetFixedRotation(80);

		// The car is found from the score's filter data, and the score's skin is turned into that
		// car's skin id.
		StoredCar car = CarManager.Instance.FindCar(score.filterData);
		carPreview.UpdateCar(car.prefabName, car.GetSkinId(score.skin));

		carPreview.GetComponent<RenderImageRaw>().SetStaticRender();
	}

	public void OnRaceButton()
	{
		if (score.metadata == null || score.metadata.ghost == null || score.metadata.upgrades == null)
		{
			// After fetching, the popup is hidden and loading forced before the ghost run starts;
			// the direct path below does neither.
			score.FetchMetadata((meta) =>
			{
				PopupController.Instance.Hide();
				MenuStateController.Instance.ForceLoading();
				GameManager.Ghost(score, false);
			});
		}
		else
		{
			GameManager.Ghost(score, false);
		}
	}

	public void OnWatchButton()
	{
		if (score.metadata == null || score.metadata.ghost == null || score.metadata.upgrades == null)
		{
			score.FetchMetadata((meta) =>
			{
				PopupController.Instance.Hide();
				MenuStateController.Instance.ForceLoading();
				GameManager.Ghost(score, true);
			});
		}
		else
		{
			GameManager.Ghost(score, true);
		}
	}
}
