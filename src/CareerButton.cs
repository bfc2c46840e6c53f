/*
 * Fills a career track button from a TrackDef. It looks up the level to get its sprite and
 * localized name. The button is locked while the track before it, by track ID, has no stars;
 * otherwise the star icons are tinted to show what was earned, or crowns are shown in their place
 * once any crown is earned. OnClick stores the track in CareerMenuController's static careerTrack
 * before opening the career page, and that page reads the field when it is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CareerButton: MonoBehaviour {
	public Image bgImage;
	public TextMeshProUGUI levelName;
	private TrackDef track;

	public Transform starRoot;
	public Transform topBar;
	public Transform lockedRoot;
	public Sprite starSprite;
	public Sprite crownSprite;

	private bool locked;

	public void SetInfo (TrackDef trackInfo) {
		track = trackInfo;

		Level level = LevelManager.Instance.GetLevel (track.trackName);

		bgImage.sprite = level.Sprite;
		levelName.text = I2.Loc.ScriptLocalization.Get (level.levelID);
		locked = false;
		//lock if not complete index -1
		if (track.GetTrackID () > 0) {
			// Track 0 can never be locked. Any other track depends on the one before it: ID 3
			// unlocks once track 2 has at least one star.
			locked = CareerMenuController.GetTrackStars (track.GetTrackID () - 1) <= 0;
		}

		if (lockedRoot != null)
			lockedRoot.gameObject.SetActive (locked);

		starRoot.gameObject.SetActive (!locked);
		topBar.gameObject.SetActive (!locked);

		if (!locked) {
			int stars = CareerMenuController.GetTrackStars (track.GetTrackID ());
			int crowns = CareerMenuController.GetTrackCrowns (track.GetTrackID ());

			// Crowns replace stars in the display. With 2 stars and 1 crown, every icon uses
			// crownSprite and only the first child is white.
			Sprite s = starSprite;
			if (crowns > 0) {
				s = crownSprite;
				stars = crowns;
			}
			Debug.Log ("starroot children" + starRoot.childCount);
			for (int i = 0; i < starRoot.childCount; i++) {
				starRoot.GetChild (i).GetComponent<Image> ().sprite = s;
				// Child i is lit when i is below the count, so a count of 2 whitens children 0 and
				// 1 and blackens the rest.
				starRoot.GetChild (i).GetComponent<Image> ().color = stars > i ? Color.white : Color.black;
			}
		}

		// Runs only when a Button exists, and expects a ButtonHelper on the same object so the
		// colors refresh after interactable changes.
		if (this.GetComponent<Button> () != null) {
			GetComponent<Button> ().interactable = !locked;
			GetComponent<ButtonHelper> ().UpdateColors ();
		}
	}

	// Use this for initialization
	void Start () {

	}

	// Update is called once per frame
	void Update () {

	}

	public void OnClick () {
		if (!locked) {
			// The track is set before OpenMenu because the career page reads careerTrack when it
			// becomes enabled.
			CareerMenuController.careerTrack = track;
			MenuStateController.Instance.OpenMenu (MenuState.CAREER_PAGE);
		}
	}
}
