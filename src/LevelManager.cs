/*
 * Singleton registry of playable levels that stores the player's choice in cloud prefs as an index
 * into levels plus a random flag. Awake builds a case-insensitive lookup by scene name. The
 * selection setters update prefs and raise OnLevelSelected, passing null for random.
 * GetSelectedLevel either rolls a random level on each call or returns the stored index, and each
 * scene load records the last played non-menu level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelManager : MonoBehaviour
{
    public CupDef careerCup;

    public static event Action<Level> OnLevelSelected;

    public static LevelManager Instance;
    public List<Level> levels = new List<Level>();
    Dictionary<string, Level> levelsDict = new Dictionary<string, Level>();

    public bool IsSelectedLevelRandom { get; private set; }
    public Level LastPlayedLevel { get; private set; }

    void Awake()
    {
        Instance = this;

        IsSelectedLevelRandom = CloudPlayerPrefs.Instance.GetInt("selected_level_is_random", 0) == 1 ? true : false;

        foreach (var l in levels)
        {
            // Keys are lower-cased so lookups ignore case; if two names match, the later level
            // wins.
            levelsDict[l.SceneName.ToLower()] = l;
        }
    }
    
    void OnLevelWasLoaded(int level)
    {
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != Singleton.mainmenuScene)
        {
            // The dictionary indexer throws if the loaded scene is not in levels.
            LastPlayedLevel = GetLevel(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }
    }

    public Level GetLevel(string sceneName)
    {
        return levelsDict[sceneName.ToLower()];
    }

    public Level GetSelectedLevel()
    {
        if (IsSelectedLevelRandom)
        {
            // Makes a fresh random pick on every call, so two calls can return different levels.
            return GetRandomLevel();
        }
        int selected = CloudPlayerPrefs.Instance.GetInt("selected_level", 0);
        // The stored index is positional, so reordering levels changes which level it points to.
        return levels[selected];
    }

    public void SetSelectedLevel(string levelName)
    {
        SetSelectedLevel(levelsDict[levelName.ToLower()]);
    }

    public void SetSelectedLevel(Level level)
    {
        IsSelectedLevelRandom = false;
        int selected = levels.IndexOf(level);
        // An unknown level falls back to index 0, but listeners still receive the level that was
        // passed in.
        if(selected < 0)
        {
            selected = 0;
        }

        CloudPlayerPrefs.Instance.SetInt("selected_level", selected);
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 0);
        if (OnLevelSelected != null) { OnLevelSelected(level); }
    }

    public void SetRandomLevel()
    {
        IsSelectedLevelRandom = true;
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 1);
        if (OnLevelSelected != null) { OnLevelSelected(null); }
    }

    /// <summary>
    /// get a random level but doesn't actually set it
    /// </summary>
    public Level GetRandomLevel()
    {
        List<Level> nonHiddenLevels = new List<Level>();
        foreach (Level l in levels)
        {
            // Hidden and locked levels are never picked; if none remain, Range returns 0 and
            // indexing the empty list throws.
            if (l.HiddenLevel || l.LockedLevel)
            {
                continue;
            }
            nonHiddenLevels.Add(l);
        }

        return nonHiddenLevels[UnityEngine.Random.Range(0, nonHiddenLevels.Count)];
    }

    public void ClearRandom()
    {
        // Clears the flag without raising OnLevelSelected and leaves the stored index as it was.
        CloudPlayerPrefs.Instance.SetInt("selected_level_is_random", 0);
        IsSelectedLevelRandom = false;
    }

    public List<string> GetLevelNames()
    {
        List<string> res = new List<string>();
        foreach(Level l in levels)
        {
            res.Add(l.SceneName);
        }
        return res;
    }

}
