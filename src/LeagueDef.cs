/*
 * Asset describing one league: its art, name, trophy threshold, id, rules and what's-new text.
 */
using UnityEngine;

public class LeagueDef : ScriptableObject
{
    public Sprite leagueBG;
    public Sprite leagueGFX;
    public Sprite newSprite;
    public Sprite leagueIcon;
    public string leagueName;
    public int requiredTrophies;
    public string leagueID;
    public string leagueRules;
    public string whatsNew;
    /// <summary>
    /// This is not saved with the asset and is zero after loading until set.
    /// </summary>
    [System.NonSerialized]
    public int leagueNumber;
}
