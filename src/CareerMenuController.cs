/*
 * Career menu that builds one button per career-cup track the first time it is shown and refreshes
 * those buttons afterwards. Each track stores a single "career_track{id}_stars" value in cloud
 * prefs: 0–3 count as stars and anything above 3 counts as crowns, so both are read from that one
 * number. CompleteTrack keeps the best result and, when anything was earned, reports it to the
 * backend and refreshes the economy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class CareerMenuController : BaseMenuController
{

    public static TrackDef careerTrack;

    public GameObject levelPrefab;
    public Transform levelRoot;

    List<GameObject> careerButtons = new List<GameObject>();
    bool init = false;

    void OnEnable()
    {
        if (!init)
        {
            LoadLevels();
        }
        else
        {
            UpdateLevels();
        }
    }

    void LoadLevels()
    {
        init = true;
        CupDef cupDef = LevelManager.Instance.careerCup;
        for (int i = 0; i < cupDef.tracks.Count; i++)
        {
            // The track ID is the list index, which also forms the prefs key.
            cupDef.tracks[i].SetTrackID(i);
            var gObj = GameObject.Instantiate(levelPrefab);
            gObj.transform.SetParent(levelRoot, false);
            gObj.GetComponent<CareerButton>().SetInfo(cupDef.tracks[i]);

            careerButtons.Add(gObj);
        }
    }


    public void UpdateLevels()
    {
        CupDef cupDef = LevelManager.Instance.careerCup;
        for (int i = 0; i < cupDef.tracks.Count; i++)
        {
            // Buttons are indexed in step with tracks, so the track count must not grow after
            // LoadLevels.
            careerButtons[i].GetComponent<CareerButton>().SetInfo(cupDef.tracks[i]);
        }
    }

    public int GetCollectedCrowns()
    {
        int c = 0;
        CupDef cupDef = LevelManager.Instance.careerCup;
        for (int i = 0; i < cupDef.tracks.Count; i++)
        {
            c += GetTrackCrowns(i);
        }
        return c;
    }
    public int GetTotalCrowns()
    {
        CupDef cupDef = LevelManager.Instance.careerCup;
        // Three per track, e.g. 10 tracks give 30.
        return cupDef.tracks.Count * 3;
    }
    public int GetCollectedStars()
    {
        int c = 0;
        CupDef cupDef = LevelManager.Instance.careerCup;
        for (int i = 0; i < cupDef.tracks.Count; i++)
        {
            c += GetTrackStars(i);
        }
        return c;
    }

    public int GetTotalStars()
    {
        CupDef cupDef = LevelManager.Instance.careerCup;
        return cupDef.tracks.Count * 3;
    }

    public static int GetTrackStars(int trackID) {
        // A stored value of 5 gives 3 stars.
        return Mathf.Clamp(CloudPlayerPrefs.Instance.GetInt("career_track" + trackID + "_stars", 0), 0, 3);
    }

    public static int GetTrackCrowns(int trackID) {
        // A stored value of 5 gives 2 crowns; 3 or less gives 0.
        return Mathf.Clamp(CloudPlayerPrefs.Instance.GetInt("career_track" + trackID + "_stars", 0) - 3, 0, 3);
    }

    /// <summary>
    /// Handles rewards and unlocking
    /// </summary>
    public static void CompleteTrack(TrackDef track, int position, int crownsWon)
    {
        int stars = 0;
        if (position >= 1)
        {
            // 1st place gives 3, 2nd gives 2, 3rd gives 1 and 4th or worse gives 0, plus
            // crownsWon; e.g. 2nd with 1 crown gives 3. A position of 0 or less earns nothing.
            stars = Mathf.Clamp(4 - position, 0, 3) + crownsWon;
            // add crown star
        }
        int currentStars = CloudPlayerPrefs.Instance.GetInt("career_track" + track.GetTrackID() + "_stars", 0);
        // Only a better result overwrites the track value, while latest_track_stars always records
        // this run.
        if (stars > currentStars)
        {
            CloudPlayerPrefs.Instance.SetInt("career_track" + track.GetTrackID() + "_stars", stars);
        }
        Debug.Log("stars: " + stars);
        CloudPlayerPrefs.Instance.SetInt("latest_track_stars", stars);

        // Any star marks the tutorial done and triggers the backend reward call, with an economy
        // refresh on success.
        if (stars > 0)
        {
			TutorialSceneController.IsTutorialCompleted = true;

            Backend.Instance.FinishCareerRace(track.GetTrackID(), stars, response =>
            {
                if (!response.success)
                {
                    Debug.LogError("Career rewards error");
                }
                else
                {
                    Debug.Log("Single player rewards ok, refreshing economy");
                    Backend.Instance.Refresh(resp => {
                        if (!resp.success) {
                            Debug.LogError("economy refresh error");
                        }
                    });
                }
            });
        }
    }

    public void OnMultiplayerButton()
    {
        MenuStateController.Instance.OpenMenu(MenuState.MULTI);
    }

    public void StartCareer()
    {
        SceneTransitionController.Instance.SceneTransitionIn(delegate
        {
            CupDef cupDef = LevelManager.Instance.careerCup;
            // Starts from the first career track after the transition covers the screen.
            GameManager.GrandPrix(cupDef.tracks[0]);
        });
    }

}
