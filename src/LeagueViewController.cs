/*
 * Builds the league list once on Start, with one header per league in the manager's order. Each
 * header is drawn at once through UpdateLeague(LeagueDef). Clear gathers the children into a list
 * and then destroys each one.
 */
using UnityEngine;
using System.Collections.Generic;

public class LeagueViewController : BaseMenuController {
    public GameObject leagueListPrefab;
    public Transform leagueRoot;

    void Start() {
        List<LeagueDef> leagues = LeagueManager.Instance.leagues;

        for (int i = 0; i < leagues.Count; ++i) {
            GameObject newItem = Instantiate(leagueListPrefab) as GameObject;
            newItem.transform.SetParent(leagueRoot, false);
            newItem.GetComponent<LeagueHeaderController>().UpdateLeague(leagues[i]);
        }

    }

    void Clear() {
        List<GameObject> children = new List<GameObject>();
        foreach (Transform t in leagueRoot)
            children.Add(t.gameObject);
        foreach (GameObject g in children)
            Destroy(g);
    }

}
