/*
 * Sets up a chest unlock dialog from the player's key balance and a regenerating video allowance.
 * Init picks the message and which buttons are visible. RequestVideo and UseVideo both compute the
 * allowance the same way: the stored count plus one credit for each full interval since the last
 * use, clamped to the shared maximum.
 */
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;
using UnityEngine.UI;

public class ChestUnlockController : MonoBehaviour {
	public GameObject cancelButton;
	public GameObject unlockButton;
	public GameObject videoButton;

	public GameObject keyRoot;
	public TMPro.TextMeshProUGUI keyCount;
	public TMPro.TextMeshProUGUI contentText;

	// Use this for initialization
	private void Start () {

	}

	// Update is called once per frame
	private void Update () {

	}

	/// <summary>
	/// A forced video shows only the video and cancel buttons and skips the key display. Otherwise
	/// one of four layouts is chosen, from whether keys are available (a positive count or an
	/// infinite boost) and whether a video is allowed.
	/// </summary>
	public void Init(bool forceVideo) {
		if (forceVideo) {
			contentText.text = I2.Loc.ScriptLocalization.Get("KEY_VIDEO_OPEN");
			unlockButton.SetActive(false);
			videoButton.SetActive(true);
			cancelButton.SetActive(true);
			keyRoot.SetActive(false);
			return;
		}

		keyRoot.SetActive(true);
		var boost = EconomyHelper.GetChestBoost();
		var value = boost.getValue();

		if (boost.infiniteValue) {
			keyCount.text = "<size=42>∞</size>";
		}
		else {
			keyCount.text = value + "/" + boost.maxValue;
		}
		// The count turns red only when there are no keys and the boost is not infinite.
		keyCount.color = value > 0 || boost.infiniteValue ? Color.white : Color.red;

		var requestVideo = RequestVideo();

		if (value > 0 || boost.infiniteValue) {
			if (requestVideo) {
				contentText.text = I2.Loc.ScriptLocalization.Get("KEY_OR_VIDEO");
				unlockButton.SetActive(true);
				videoButton.SetActive(true);
				cancelButton.SetActive(false);
			}
			else {
				contentText.text = I2.Loc.ScriptLocalization.Get("KEY_TO_OPEN");
				unlockButton.SetActive(true);
				videoButton.SetActive(false);
				cancelButton.SetActive(false);
			}
		}
		else {
			if (requestVideo) {
				contentText.text = I2.Loc.ScriptLocalization.Get("KEY_NOT_ENOUGH") + "\n" + I2.Loc.ScriptLocalization.Get("KEY_VIDEO_OPEN");
				unlockButton.SetActive(false);
				videoButton.SetActive(true);
				cancelButton.SetActive(true);
			}
			else {
				contentText.text = I2.Loc.ScriptLocalization.Get("KEY_NOT_ENOUGH") + "\n" + I2.Loc.ScriptLocalization.Get("KEY_CANT_OPEN");
				unlockButton.SetActive(false);
				videoButton.SetActive(false);
				cancelButton.SetActive(true);
			}
		}
	}

	/// <summary>
	/// Example: with a max of 5, an interval setting of 120 (7200 after scaling by 60), a stored
	/// count of 0 and a last use 14400 units ago, newValues is 2 and val is 2, so it returns true.
	/// When no count is stored, it defaults to max.
	/// </summary>
	public bool RequestVideo() {
		var max = CloudPlayerPrefs.SharedInstance.GetInt("chestVideosMax", 5);
		var interval = CloudPlayerPrefs.SharedInstance.GetInt("chestVideoInterval", 120) * 60;
		var last = CloudPlayerPrefs.Instance.GetInt("lastVideoTimeStamp", -1) + 0;
		var count = CloudPlayerPrefs.Instance.GetInt("chestVideoCount", max) + 0;

		var time = Utils.TimestampInt() + 0;
		var newValues = (int)((time - last) / interval);

		var val = Mathf.Clamp(count + newValues, 0, max);

		if (val > 0) {
			Debug.Log("request: videos left: " + val);
			return true;
		}
		return false;
	}

	public void UseVideo() {

		var max = CloudPlayerPrefs.SharedInstance.GetInt("chestVideosMax", 5);
		var interval = CloudPlayerPrefs.SharedInstance.GetInt("chestVideoInterval", 120) * 60;
		var last = CloudPlayerPrefs.Instance.GetInt("lastVideoTimeStamp", -1) + 0;
		var count = CloudPlayerPrefs.Instance.GetInt("chestVideoCount", max) + 0;

		var time = Utils.TimestampInt() + 0;
		var newValues = (int)((time - last) / interval);

		var val = Mathf.Clamp(count + newValues, 0, max);
		// Spending one video takes it from the regenerated value, not the stored one.
		val = val - 1;

		// Storing the current time as the last use restarts regeneration, so a partly elapsed
		// interval is dropped. The stored count is clamped to the range 0 to max.
		CloudPlayerPrefs.Instance.SetInt("lastVideoTimeStamp", time);
		CloudPlayerPrefs.Instance.SetInt("chestVideoCount", Mathf.Clamp(val, 0, max));
		CloudPlayerPrefs.Instance.Save();

		Debug.Log("use: videos left: " + val);
	}
}
