/*
 * A single track entry in the cup menu. It shows the track's name and country, swaps between open
 * and locked visuals, greys the prize when the track is completed and starts a Grand Prix on
 * click.
 */
using UnityEngine;

public class CupLevelItem : MonoBehaviour 
{
	public UnityEngine.UI.Image LevelImage;
	public UnityEngine.UI.Image PrizeClaimedIcon;
	public TMPro.TextMeshProUGUI PriceClaimedText;
	public TMPro.TextMeshProUGUI LevelName;
	public TMPro.TextMeshProUGUI LevelDifficulty;
	public TMPro.TextMeshProUGUI prizeText;
    public GameObject openRoot;
    public GameObject lockRoot;

	private TrackDef track;

	public void OnClick()
	{
		// Clicks do nothing until SetLevel has assigned a track.
		if (track != null) {
			GameManager.GrandPrix (track);
		}
	}

    public void SetLevel(TrackDef track, bool locked = false)
    {
		this.track = track;
        this.openRoot.SetActive(!locked);
        this.lockRoot.SetActive(locked);

		var level = LevelManager.Instance.GetLevel (track.trackName);
		LevelName.text = level.FriendlyName;
		// The difficulty label displays the level's Country field.
		LevelDifficulty.text = level.Country.ToString ();

		SetPriceClaimed(CupMenuController.IsTrackCompleted (track));
	}

	/// <summary>
	/// A claimed prize shows the claimed label's parent, greys the icon and hides the prize amount.
	/// </summary>
	private void SetPriceClaimed(bool claimed) {
		PriceClaimedText.transform.parent.gameObject.SetActive(claimed);
		PrizeClaimedIcon.color = claimed ? Color.gray : Color.white;
		prizeText.gameObject.SetActive(!claimed);
	}
}
