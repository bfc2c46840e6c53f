/*
 * Fills a league header from one LeagueDef: artwork, localized name, trophy range, progress toward
 * the next league, a what's-new text and a season countdown. Every widget is optional and is
 * skipped when unassigned. Unless manualUpdate is set, enabling the header loads the player's
 * current league; UpdateLeague with no argument only stores the league, and OnEnable draws it.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class LeagueHeaderController : MonoBehaviour {
    public Image leagueBG;
    public Image leagueGFX;
    public Image leagueIcon;
    public TMPro.TextMeshProUGUI leagueName;
    public TMPro.TextMeshProUGUI trophyRange;
    public TMPro.TextMeshProUGUI nextLeagueProgress;
    public TMPro.TextMeshProUGUI seasonTimer;
    public TMPro.TextMeshProUGUI newText;
    public Image newImage;
    public Image nextLeagueProgressBar;
    public bool manualUpdate;
    public bool showTimer;
    public GameObject progressRoot;
    public GameObject timerRoot;

    private LeagueDef league;

    void Start() {

    }
    void OnEnable() {
        if (!manualUpdate)
            UpdateLeague();
        if (league != null)
            UpdateInfo();
    }

    void Update() {

    }

    public void UpdateLeague(LeagueDef newLeague) {
        league = newLeague;
        UpdateInfo();
    }
    public void UpdateLeague() {
        league = LeagueManager.Instance.GetCurrentLeague();
    }

    void UpdateInfo() {
        Profile profile = Profile.GetProfile();
        if (leagueBG != null)
            leagueBG.sprite = league.leagueBG;
        if (leagueGFX != null)
            leagueGFX.sprite = league.leagueGFX;
        if (leagueIcon != null)
            leagueIcon.sprite = league.leagueIcon;
        if (leagueName != null)
            leagueName.text = ScriptLocalization.Get(league.leagueID).ToUpper();

        LeagueDef next = LeagueManager.Instance.GetNextLeague();

        int currentTrophies = profile.root.GetInt("rank", 0);

        // This is the league after this one, clamped to the last. A league from 400 with the next
        // at 800 shows "400 - 799", and the last league shows "400+".
        int currentLeagueId = LeagueManager.Instance.GetLeagueID(league.requiredTrophies) + 1;
        currentLeagueId = Mathf.Clamp(currentLeagueId, 0, LeagueManager.Instance.leagues.Count - 1);
        LeagueDef next2 = (LeagueManager.Instance.leagues[currentLeagueId]);

        if (trophyRange != null) {
            if (next2 != league)
                trophyRange.text = league.requiredTrophies.ToString() + " - " + (next2.requiredTrophies - 1).ToString();
            else
                trophyRange.text = league.requiredTrophies.ToString() + "+";
        }

        // Progress is measured against the player's next league, not against this header's league.
        // For example, 500 trophies with this league at 400 and the next at 800 gives 0.25, shown
        // as 25%. It never drops below 0.01.
        float progress = (float)(currentTrophies - league.requiredTrophies) / (float)(next.requiredTrophies - league.requiredTrophies);
        progress = Mathf.Max(progress, 0.01f);
        bool ignore = false;
        if (nextLeagueProgress != null) {
            if (currentTrophies >= next.requiredTrophies) {
                nextLeagueProgress.text = "100%";
                ignore = true;
            } else {
                nextLeagueProgress.text = (int)(progress * 100) + "%";
            }
        }
        if (nextLeagueProgressBar != null) {
            nextLeagueProgressBar.fillAmount = progress;
        }

        if (newText != null) {
            newText.text = league.whatsNew.Replace("\\n", "\n");
        }

        if (newImage != null) {
            newImage.sprite = league.newSprite;
        }

        // ignore is true only when the progress text exists and the next league's requirement has
        // been reached; in that case the countdown replaces the progress area. The remaining
        // seconds are shown as whole days in the localized format.
        if (seasonTimer != null) {
            timerRoot.SetActive(ignore);
            progressRoot.SetActive(!ignore);
            long remaining = CloudPlayerPrefs.SharedInstance.GetInt("nextSeasonTimestamp", 0) - Backend.Instance.ServerTimeStamp;
            System.TimeSpan timeUntil = new System.TimeSpan(0, 0, (int) remaining);
            seasonTimer.text = string.Format(ScriptLocalization.Get("SEASON_ENDS"), timeUntil.Days);
        }
    }
}
