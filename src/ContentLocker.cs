/*
 * Shows a lock over a piece of content until the player's level reaches the requirement stored for
 * contentKey in the shared cloud prefs. It also writes the localized label with that level
 * inserted.
 */
using System.Text;
using SimpleJson;
using UnityEngine;

public class ContentLocker : MonoBehaviour {

    public string localizationKey;
    public string contentKey;
    public GameObject lockRoot;
    public TMPro.TextMeshProUGUI text;
	private int levelRequirement = 1;

	void Start () {
		
	}
	
	void Update () {
		
	}

	private void OnEnable()
	{
		var content = (string)CloudPlayerPrefs.SharedInstance.GetString ("contentUnlock", string.Empty);

		// With no stored data, the requirement keeps its previous value, which is 1 on the first
		// enable.
		if (!string.IsNullOrEmpty (content)) {
			var json = SimpleJson.SimpleJson.DeserializeObject<JsonObject> (content);
			var data = json.GetJson (contentKey);
			levelRequirement = data.GetInt ("level");
		}

		// Hide symbol when gain raise
		var enableTexts = ExperienceManager.Instance.GetExperienceLevel ().currentLevel >= levelRequirement;

		lockRoot.SetActive(!enableTexts);

		string levelText = "<color=green>" + I2.Loc.ScriptLocalization.Get("LEVEL") + " " + levelRequirement + "</color>";
        string rawText = I2.Loc.ScriptLocalization.Get(this.localizationKey);
        // The localized text is expected to contain a {0} placeholder, which receives the green
        // "LEVEL n" string.
        string localized = string.Format(rawText, levelText);
        this.text.text = localized;
	}
}
