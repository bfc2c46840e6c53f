/*
 * Fills one league entry from a LeagueDef: icon, upper-cased name, rules with literal \n sequences
 * turned into line breaks, and the minimum trophy count followed by a plus.
 */
using UnityEngine;
using UnityEngine.UI;

public class LeagueItemController : MonoBehaviour {
    public Image leagueIcon;
    public TMPro.TextMeshProUGUI leagueName;
    public TMPro.TextMeshProUGUI leagueRange;
    public TMPro.TextMeshProUGUI leagueRules;

    void Start() {

    }

    void Update() {

    }

    public void SetInfo(LeagueDef league) {
        leagueIcon.sprite = league.leagueIcon;
        leagueName.text = league.leagueName.ToUpper();
        leagueRules.text = league.leagueRules.Replace("\\n", "\n");
        leagueRange.text = league.requiredTrophies.ToString() + "+";
    }
}
