/*
 * Turns the "xp" object in EconomyHelper's latest reply into ExperienceLevel values and remembers
 * the level seen before the last level-up. It uses two cloud-pref markers so that XP gains and
 * level-ups are reported only until they have been shown. A singleton instance reparses shared
 * data whenever shared cloud prefs load.
 */
using UnityEngine;
using SimpleJson;
using I2.Loc;

public class ExperienceManager : MonoBehaviour
{
	/// <summary>
	/// One snapshot of the XP JSON. lastExpGiven and gainedLevel may be cleared by
	/// GetExperienceLevel once they have been shown.
	/// </summary>
	public class ExperienceLevel {
        public int totalExperience;
        public int currentExperience;
        public int currentLevel;
        public int nextLevelExperience;
		public float progress;
		public int lastExpGiven = 0;
		public bool gainedLevel = false;

        public override string ToString ()
        {
            return "Level: " + currentLevel + ", NextLevelXP: " + nextLevelExperience + ", CurrentXP: " + currentExperience;
        }
	}

	public static ExperienceManager Instance = null;

	private GUIContent background;

	void Awake () {
		if (Instance == null) {
			Instance = this;

			this.ParseSharedJson (string.Empty);

			CloudPlayerPrefs.OnLoaded += OnCloudLoad;
		}
	}

	/// <summary>
	/// Only shared prefs trigger a reparse. Other cloud loads are ignored.
	/// </summary>
	void OnCloudLoad(CloudPlayerPrefs prefs) {
		if (prefs.IsShared) {
			this.ParseSharedJson (string.Empty);
		}
	}

	private void OnDestroy() {
		CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
	}

	public ExperienceLevel GetExperienceLevel(JsonObject xp) {
		return new ExperienceLevel () {
			currentExperience = xp.GetInt("currentXP"),
			currentLevel = xp.GetInt("level"),
			nextLevelExperience = xp.GetInt("requiredXP"),
			progress = xp.GetFloat("progress"),
			totalExperience = xp.GetInt("totalXP"),
			lastExpGiven = xp.GetInt("lastGivenXP"),
			gainedLevel = xp.GetBool("gainedLevel")
		};
	}

	public ExperienceLevel previousExpLevel { get; private set; }
	public ExperienceLevel currentExpLevel { get; private set; }

	/// <summary>
	/// Each call also updates the tracked levels. previousExpLevel moves to the old current level
	/// only when the level number rises, and on the first call it starts as the level just read.
	/// </summary>
	public ExperienceLevel GetExperienceLevel() {
		var xp = EconomyHelper.LatestResponse.GetJson ("xp");
		var level = GetExperienceLevel (xp);

		if (this.currentExpLevel != null && this.currentExpLevel.currentLevel < level.currentLevel)
        {
			this.previousExpLevel = this.currentExpLevel;
        }
		else if (this.previousExpLevel == null)
        {
			this.previousExpLevel = level;
        }

		this.currentExpLevel = level;

		var lastGiveXPShown = CloudPlayerPrefs.Instance.GetInt("lastGiveXPShown", 0);

		// Once ResetGivenExp has stored the current total, the gain is hidden. For example, a
		// stored total of 1500 and a total still at 1500 gives lastExpGiven 0 until more XP
		// arrives.
		if ((int)lastGiveXPShown == level.totalExperience) {
			level.lastExpGiven = 0;
			Debug.Log("<color=green>GetExpLevel</color>");
		}

		var lastLevelXP = CloudPlayerPrefs.Instance.GetInt("lastLevelXP", 0);

		// Uses the same marker scheme as above: after ResetLevel, gainedLevel stays false until
		// the total changes.
		if ((int)lastLevelXP == level.totalExperience) {
			level.gainedLevel = false;
		}

		return level;
	}

	/// <summary>
	/// Records the current total as shown and saves at once. Calling GetExperienceLevel here also
	/// updates the tracked levels.
	/// </summary>
	public void ResetGivenExp() {
		Debug.Log ("<color=red>last xp given reset</color>");
		CloudPlayerPrefs.Instance.SetInt ("lastGiveXPShown", GetExperienceLevel ().totalExperience);
		CloudPlayerPrefs.Instance.Save ();
	}

	public void ResetLevel () {
		CloudPlayerPrefs.Instance.SetInt ("lastLevelXP", GetExperienceLevel ().totalExperience);
		CloudPlayerPrefs.Instance.Save ();
	}
}
