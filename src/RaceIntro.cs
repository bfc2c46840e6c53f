/*
 * Drives the on-screen race announcements: the level intro banner, the countdown, the final-lap
 * banner, the race-finished banner and the placement and trophy reveal, all as tweens queued on
 * one ActionHandler. Awake subscribes to static race, lap, rank and camera events, and OnDestroy
 * removes the same eight handlers. Update watches the STARTING state and fires LevelStart and the
 * numbered countdown steps once each, while OnRaceStart supplies GO. The finish flow runs
 * RaceFinishedAnimation before PlacementAnimation, and three bool flags keep it in that order and
 * stop repeats until OnResetGame clears them.
 */
using System;
using VallaNex;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Purchasing;


public class RaceIntro : MonoBehaviour
{
    public GameObject levelInfoStripe;
    public GameObject levelName;

    public GameObject startStripe;

    public GameObject countDown;

    public GameObject finalLap;
    public TextMeshProUGUI levelText;
    public CameraController cameraController;

    public GameObject raceFinishedStripe;

    public GameObject placementRoot;

    public TextMeshProUGUI raceText;

    public TextMeshProUGUI placementText;

    public TextMeshProUGUI titleText;

    public TextMeshProUGUI personalBest;

    public GameObject trophyRenderImage;

    public ParticleSystem confettiParticles;

    public TutorialController tutorialController;

    public PlacementController placementController;
    /// <summary>
    /// Shared tween queue. Most animations call ClearActions on it first, so starting one banner
    /// cancels anything still pending for the others.
    /// </summary>
    ActionHandler handler;

    /// <summary>
    /// finishAnimationStarted guards RaceFinishedAnimation, and finishAnimationFinished becomes
    /// true when that animation's text fade ends. placementAnimationShown lets PlacementAnimation
    /// run once per race. OnResetGame resets all three.
    /// </summary>
    bool finishAnimationStarted;
    bool finishAnimationFinished;
    bool placementAnimationShown;
    private void Awake()
    {
        // One flag per countdown step, indexed by StartDelay minus the step number, so each step
        // fires only once.
        introCounters = new bool[Race.Instance.StartDelay];
        // The handler must be fetched before LevelIntro, because LevelIntro queues tweens on it.
        handler = GetComponent<ActionHandler>();

        LevelIntro();
        // Any exception from the scene-to-level lookup or the localization is only logged, and the
        // label keeps its existing text.
        try
        {
            levelText.text = "-" + I2.Loc.ScriptLocalization.Get(LevelManager.Instance.GetLevel(SceneManager.GetActiveScene().name).levelID) + "-";
        }
        catch (Exception)
        {
            Debug.LogError("Level not found from levelmanager");
        }

        // Each subscription here has a matching removal in OnDestroy, since these events are
        // static.
        LapCheck.OnFinishedLap += OnFinishedLap;
        Race.OnResetGame += OnResetGame;
        Race.OnPlayerFinished += OnPlayerFinished;
        Race.OnRaceEnd += OnRaceEnd;
        Race.OnRaceStart += OnRaceStart;
        RankSystem.OnPlacementConfirmed += OnPlacementConfirmed;
        RankSystem.OnHighscorePosted += OnHighscorePosted;

        CameraPathController.OnIntroComplete += OnIntroComplete;
    }

    /// <summary>
    /// Runs when the camera intro path ends: it hides the level banner, enables the camera
    /// controller and marks only the local players ready.
    /// </summary>
    void OnIntroComplete()
    {
        levelInfoStripe.gameObject.SetActive(false);

        CameraController.Instance.enabled = true;

        foreach (var player in GameRoom.CurrentRoom.Players)
        {
            if (player.IsLocal)
            {
                player.IsReadyToRace = true;
            }
        }
    }

    private void OnDestroy()
    {
        LapCheck.OnFinishedLap -= OnFinishedLap;
        Race.OnResetGame -= OnResetGame;
        Race.OnPlayerFinished -= OnPlayerFinished;
        Race.OnRaceEnd -= OnRaceEnd;
        RankSystem.OnPlacementConfirmed -= OnPlacementConfirmed;
        RankSystem.OnHighscorePosted -= OnHighscorePosted;
        CameraPathController.OnIntroComplete -= OnIntroComplete;
        Race.OnRaceStart -= OnRaceStart;

    }

    public void OnFinishedLap(LapCheck lapCheck)
    {
        // Fires when the player car's CurrentLap equals LapCount - 1, for example 2 in a 3-lap
        // race. Bot cars are ignored.
        if (lapCheck.car.IsPlayer() && lapCheck.CurrentLap == GameManager.GlobalSettings.LapCount - 1)
        {
            FinalLapAnimation();
        }
    }

    /// <summary>
    /// In ranked games only the finished banner is shown here, because the placement arrives later
    /// through OnPlacementConfirmed. Otherwise the zero-based Placement is shown one-based, so 0
    /// appears as 1st.
    /// </summary>
    void OnRaceEnd()
    {

        if(RankSystem.Instance.IsRankedGame)
        {
            RaceFinishedAnimation();
        } else
        {
            PlacementAnimation(MyPlayer.Me.Placement + 1);
        }

    }

    private void OnPlayerFinished(ArcadeCarController car, float time)
    {
        if (car.IsPlayer())
        {
            // In multiplayer only the finished banner plays here. In single player the placement
            // is shown at once.
            if(GameManager.Instance.Settings.IsMultiplayer)
            {
                RaceFinishedAnimation();

            } else
            {
                PlacementAnimation(MyPlayer.Me.Placement + 1);

            }
     
        }
    }

    /// <summary>
    /// placement is zero-based when finished is true. A player who did not finish is shown as 1st
    /// in a ranked game whose top sorted result has no positive time. Otherwise they are shown as
    /// last, for example 4 when there are four results.
    /// </summary>
    void OnPlacementConfirmed(bool finished, int placement)
    {
        if (finished)
        {
            PlacementAnimation(placement + 1);
        } else
        {
            if(RankSystem.Instance.IsRankedGame && ResultsHelper.Instance.GetSortedList()[0].TotalTime <= 0)
            {
                PlacementAnimation(1);

            } else
            {
                PlacementAnimation(ResultsHelper.Instance.Results.Count);
            }
        }
    }

    /// <summary>
    /// Record flags can change after the placement screen appears, so the time text is redrawn, but
    /// only if that screen is already showing.
    /// </summary>
    void OnHighscorePosted()
    {
        if(placementAnimationShown)
        {
            UpdateTimePlacement();
        }
    }

    /// <summary>
    /// Clears the one-shot flags and rebuilds the counter flags, so the countdown and the finish
    /// sequence can play again after a reset.
    /// </summary>
    void OnResetGame()
    {
        levelInfoStripe.SetActive(false);
        raceFinishedStripe.SetActive(false);
        finishAnimationStarted = false;
        placementAnimationShown = false;
        finishAnimationFinished = false;
        introCounters = new bool[Race.Instance.StartDelay];
    }

    /// <summary>
    /// Timeline: the stripe slides in from x = 2000 over 0.7 s, and the level name slides and fades
    /// in from 0.4 s to 1.0 s. From 1.8 s the stripe slides to x = -2000 and is then disabled.
    /// </summary>
    public void LevelIntro()
    {
        Debug.Log("level intro");
        handler.ClearActions();
        
        levelInfoStripe.SetActive(true);
        startStripe.SetActive(false);
        finalLap.SetActive(false);
        // The name starts fully transparent so that its fade-in, queued with a 0.4 s delay, starts
        // from invisible.
        levelName.GetComponent<TextMeshProUGUI>().color = new Color(1, 1, 1, 0);
        handler.MoveTo(levelInfoStripe, new Vector3(2000, 0, 0), Vector3.zero, 0.7f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.4f).MoveTo(levelName, new Vector3(1000, 0, 0), Vector3.zero, 0.6f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.4f).FadeTo(levelName, 0, 1, 0.6f, Easing.EasingType.SINE_OUT);
        handler.Delay(1.8f).MoveTo(levelInfoStripe, Vector3.zero, new Vector3(-2000, levelInfoStripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.7f, Easing.EasingType.SINE_IN).Disable(levelInfoStripe);

    }

    public void FinalLapAnimation()
    {
        handler.ClearActions();

        finalLap.SetActive(true);
        // Keeps the stripe's own vertical position and moves only x: from 2000 to 0, then, after a
        // 2 s delay, to -2000, where the stripe is disabled.
        float stripeY = finalLap.GetComponent<RectTransform>().anchoredPosition.y;

        handler.MoveTo(finalLap,new Vector3(2000, stripeY, 0), new Vector3(0, stripeY, 0), 0.7f, Easing.EasingType.SINE_OUT);
        handler.Delay(2.0f).MoveTo(finalLap, new Vector3(0, stripeY, 0), new Vector3(-2000, stripeY, 0), 0.7f, Easing.EasingType.SINE_IN).Disable(finalLap);
    }

    /// <summary>
    /// Update calls this on the first countdown step. It shows the stripe and the buttons and
    /// leaves the digits to Countdown.
    /// </summary>
    public void LevelStart()
    {
        Debug.Log("counter intro: 3-2-1-GO");

        levelInfoStripe.SetActive(false);
        finalLap.SetActive(false);
        handler.ClearActions();
        startStripe.SetActive(true);
        handler.MoveTo(startStripe, new Vector2(2000, startStripe.GetComponent<RectTransform>().anchoredPosition.y), new Vector3(0, startStripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.7f, Easing.EasingType.SINE_OUT);

        // The countdown text starts fully transparent, and each Countdown call fades it in.
        countDown.GetComponent<TextMeshProUGUI>().color = new Color(1, 1, 1, 0);
        UI.Instance.EnableButtons(true, 0.5f);

        var levelName = SceneManager.GetActiveScene().name;

        // The first tutorial appears only on Jungle_speedway during a cup, and the stored flag
        // stops it from repeating. Tutorial_3 shows tutorial 2 every time.
        if (levelName == "Jungle_speedway" && GameManager.currentCupTrack != null && CloudPlayerPrefs.Instance.GetInt("TUTORIAL_1", 0) <= 0)
        {
            CloudPlayerPrefs.Instance.SetInt("TUTORIAL_1", 1);
            tutorialController.ShowTutorial(0);
        }
        else if (levelName == "Tutorial_3")
        {

            tutorialController.ShowTutorial(2);
        }
    }

    public void RaceFinishedAnimation()
    {
        // OnRaceEnd and OnPlayerFinished can both call this, and PlacementAnimation calls it again
        // while it waits, so every call after the first returns here.
        if(finishAnimationStarted)
        {
            Debug.Log("RaceFinishedAnimation: already called!");
            return;
        }

        SoundManager.Instance.PlaySound("RACE_FINISHED");
        finishAnimationStarted = true;
        UI.Instance.EnableHUD(false, 0.5f);
        UI.Instance.EnableButtons(false, 0.5f);
        Debug.Log(Time.realtimeSinceStartup + "\tRace Finished");

        handler.ClearActions();

        placementRoot.SetActive(false);
        raceFinishedStripe.SetActive(true);
        // Moved off-screen before the slide-in is queued, so the stripe does not appear at its old
        // position.
        raceFinishedStripe.transform.localPosition = new Vector3(2000, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y, 0);

        handler.MoveTo(raceFinishedStripe, new Vector2(2000, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y), new Vector3(0, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.35f, Easing.EasingType.SINE_OUT);

        raceText.GetComponent<TextMeshProUGUI>().color = new Color(1, 1, 1, 0);
        handler.Delay(0.2f).MoveTo(raceText.gameObject, new Vector3(1000, 0, 0), Vector3.zero, 0.4f, Easing.EasingType.SINE_OUT);
        // This fade is queued with a 0.2 s delay and lasts 0.4 s. Its callback sets
        // finishAnimationFinished, which PlacementAnimation waits for.
        handler.Delay(0.2f).FadeTo(raceText.gameObject, 0, 1, 0.4f, Easing.EasingType.SINE_OUT).Func(gameObject, go => { finishAnimationFinished = true; });

    }

    /// <summary>
    /// Fills the title and time for time-based races. Labels follow a priority order: a failed
    /// daily challenge hides both time and badge, then comes world record, then local record, then
    /// personal best, and otherwise no badge.
    /// </summary>
    void UpdateTimePlacement()
    {
        var localTime = MyPlayer.Me.TotalTime;

        // A personal best counts only in time trial, and a time equal to the stored best also
        // counts.
        var newPB = GameManager.Instance.Settings.raceType == GameManager.RaceType.TIMETRIAL && localTime <= HighscoreHelper.GetBestTime(SceneManager.GetActiveScene().name);

        var timelimitExceeded = DailyChallengeHelper.Instance.IsTimelimitExceeded(GameManager.Instance.PlayerCar);

        titleText.text = I2.Loc.ScriptLocalization.Get("YOUR_TIME");
        placementText.text = Utils.HumanTime(localTime, true, false);
        placementText.fontSize = 50f;

        if (timelimitExceeded)
        {
            titleText.text = I2.Loc.ScriptLocalization.Get("DAILY_CHALLENGE_FAILED");
            placementText.gameObject.SetActive(false);
            personalBest.gameObject.SetActive(false);
        }
        else if (RankSystem.Instance.IsNewWorldRecord)
        {
            personalBest.text = I2.Loc.ScriptLocalization.Get("NEW_WORLD_RECORD");
            personalBest.gameObject.SetActive(true);
        }
        else if (RankSystem.Instance.IsNewLocalRecord)
        {
            personalBest.text = I2.Loc.ScriptLocalization.Get("NEW_LOCAL_RECORD");
            personalBest.gameObject.SetActive(true);
        }
        else if (newPB)
        {

            personalBest.text = I2.Loc.ScriptLocalization.Get("PERSONAL_BEST");
            personalBest.gameObject.SetActive(true);
        }
        else {
            personalBest.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the trophy and the placement or time. After 4.5 s the banner slides out and
    /// OnPlacementAnimationComplete runs.
    /// </summary>
    public void PlacementAnimation(int placement)
    {

        if (placementAnimationShown)
        {
            Debug.Log("PlacementAnimation: already called!");
            return;
        }
        // If the finished banner has not completed, it is started, or left running because of its
        // own guard, and this call retries after 2 s. Retries repeat until finishAnimationFinished
        // is set.
        if (!finishAnimationStarted || !finishAnimationFinished)
        {
            Debug.Log("PlacementAnimation: showing race finished first!");
            RaceFinishedAnimation();
            GetComponent<ActionHandler>().Delay(2.0f).Func(gameObject, go => {
                PlacementAnimation(placement);
                });
            return;
        }
        if (DailyChallengeHelper.Instance.IsTimelimitExceeded(GameManager.Instance.PlayerCar))
        {
            // When a daily challenge time limit has been exceeded, placement 4 is shown whatever
            // the real result is.
            placement = 4;
        }
        placementController.ShowTrophy(placement);
        placementAnimationShown = true;
        Debug.Log(Time.realtimeSinceStartup + "\tPlacement Animation");

        
        handler.ClearActions();

        raceFinishedStripe.SetActive(true);
        placementRoot.SetActive(true);
        placementText.gameObject.SetActive(true);



        // Time trial and daily challenges show a time. Other races show an ordinal, such as 2
        // followed by its suffix.
        if (GameManager.GlobalSettings.raceType == GameManager.RaceType.TIMETRIAL || DailyChallengeHelper.Instance.IsDailyChallenge)
        {
            UpdateTimePlacement();
        } else
        {
            titleText.text = I2.Loc.ScriptLocalization.Get("YOU_PLACED");
            placementText.text = placement.ToString() + Utils.PositionSuffix(placement);
            placementText.fontSize = 110f;
            personalBest.gameObject.SetActive(false);
        }

        placementText.transform.localPosition = new Vector3(-1000, -25, 0);
        placementText.color = new Color(1, 1, 1, 0);
        handler.Delay(0.5f).MoveTo(placementText.gameObject, new Vector3(-1000, -25, 0), new Vector3(-276, -25, 0), 0.6f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.7f).FadeTo(placementText.gameObject, 0, 1, 0.5f, Easing.EasingType.SINE_OUT);

        titleText.transform.localPosition = new Vector3(-1000, 51, 0);
        titleText.color = new Color(1, 1, 1, 0);
        handler.Delay(0.35f).MoveTo(titleText.gameObject, new Vector3(-1000, 51, 0), new Vector3(-272, 51, 0), 0.7f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.55f).FadeTo(titleText.gameObject, 0, 1, 0.7f, Easing.EasingType.SINE_OUT);

        trophyRenderImage.GetComponent<CanvasGroup>().alpha = 0f;
        trophyRenderImage.transform.localScale = Vector3.one * 1.6f;

        placementController.trophyBG.GetComponent<CanvasGroup>().alpha = 0f;
        // The background is larger for better placements: 1st gives 0.65 + 3 × 0.05 = 0.80, and
        // 4th gives 0.65. It starts at 1.5 times that size and shrinks to it.
        float bgscale = 0.65f + (4 - placement) * 0.05f;
        placementController.trophyBG.localScale = Vector3.one * bgscale * 1.5f;

        handler.Delay(0.7f).FadeTo(trophyRenderImage, 0f, 1f, 0.4f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.7f).ScaleTo(trophyRenderImage, Vector3.one * 1.25f, Vector3.one, 0.4f, Easing.EasingType.SINE_OUT);

        handler.Delay(0.7f).FadeTo(placementController.trophyBG.gameObject, 0, 1, 0.4f, Easing.EasingType.SINE_OUT);
        handler.Delay(0.7f).ScaleTo(placementController.trophyBG.gameObject, Vector3.one * bgscale, 0.4f, Easing.EasingType.SINE_OUT);

        handler.Delay(1.0f).Func(gameObject, go => {
            SoundManager.Instance.PlaySound("CHEST_OPEN");
            if (confettiParticles != null)
            {
                // Random.Range with int arguments excludes the maximum, so 40 to 59 particles are
                // emitted.
                confettiParticles.Emit(UnityEngine.Random.Range(40, 60));
            }
        });

        float animationEnd = 4.5f;
        handler.Delay(animationEnd).Func(gameObject, go => {
            // Resets x to 0 so the slide-out queued at the same delay starts from the centre.
            raceFinishedStripe.transform.localPosition = new Vector3(0, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y, 0);
        });
        handler.Delay(animationEnd).MoveTo(raceFinishedStripe, new Vector3(0, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y, 0), new Vector2(-2000, raceFinishedStripe.GetComponent<RectTransform>().anchoredPosition.y), 0.4f, Easing.EasingType.SINE_OUT).Disable(raceFinishedStripe).Func(gameObject, go => {
            OnPlacementAnimationComplete();
        });
        // Queued without a delay: the race-finished text fades out over 0.3 s while the placement
        // comes in.
        handler.FadeTo(raceText.gameObject, 1, 0, 0.3f, Easing.EasingType.SINE_OUT);
    }

    /// <summary>
    /// Lets the results screen open. In single player it also tells the remaining bots to finish.
    /// </summary>
    void OnPlacementAnimationComplete()
    {
        UI.Instance.CanShowResults = true;

        if (!GameManager.Instance.Settings.IsMultiplayer)
        {
            GameManager.Instance.FinishBots();
        }
    }
    bool[] introCounters;
    /// <summary>
    /// Trace with StartDelay 3: timeLeft &lt;= 3 sets flag 0 and calls LevelStart, &lt;= 2 sets
    /// flag 1 and calls Countdown(2), and &lt;= 1 sets flag 2 and calls Countdown(1). GO comes from
    /// OnRaceStart. Every step is checked on each frame, so one long frame can fire several steps
    /// at once.
    /// </summary>
    private void Update()
    {
        if (Race.Instance.RaceState == Race.State.STARTING)
        {
            float timeLeft = Race.Instance.TimeLeft();
            int count = Race.Instance.StartDelay;
            for (int i = count; i > 0; i--)
            {
                if (timeLeft <= i && !introCounters[count - i])
                {
                    if (i == count)
                    {
                        LevelStart();
                    }
                    else
                    {
                        Countdown(i);
                    }
                    introCounters[count - i] = true;
                }
            }
        }
    }


    void OnRaceStart()
    {
        Countdown(0);
    }

    /// <summary>
    /// Counter 0 means GO: it plays a different sound, and after 0.5 s the start stripe slides out,
    /// is disabled and the HUD fades back in. Every call pops the text from scale 3 to 1.5 while
    /// fading it in.
    /// </summary>
    void Countdown(int counter)
    {
        if (counter > 0)
        {
            SoundManager.Instance.PlaySound("STARTING_1");
            countDown.GetComponent<TextMeshProUGUI>().text = counter.ToString();
        }
        else
        {
            SoundManager.Instance.PlaySound("STARTING_2");
            countDown.GetComponent<TextMeshProUGUI>().text = "GO!";
        }

        handler.ScaleTo(countDown, Vector3.one * 3f, Vector3.one * 1.5f, 0.5f, Easing.EasingType.SINE_OUT);
        handler.FadeTo(countDown, 0f, 1f, 0.5f, Easing.EasingType.SINE_OUT);

        if (counter == 0)
        {
            handler.Delay(0.5f).MoveTo(startStripe, new Vector3(-2000, startStripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.5f, Easing.EasingType.SINE_IN).Disable(startStripe).Func(gameObject, go => {
                UI.Instance.EnableHUD(true, 0.5f);
            });
        }


    }
}
