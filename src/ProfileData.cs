/*
 * Fills a profile panel for the local player or, when showLocalPlayerOnly is off and ProfileToShow
 * is set, for another player: name with clan tag, clan, rank and league, car preview, picture,
 * stat rows and an experience bar. UpdateInfo does all of it and runs when enabled and on login,
 * profile, economy, account and picture-setting changes, while Update keeps the login and name
 * edit buttons in step each frame. For the local player with newly given experience, the bar rolls
 * from the old value to the new one, handling a level-up.
 */
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using VallaNex;
using TMPro;
using I2.Loc;

public class ProfileData : MonoBehaviour {
    /// <summary>
    /// Static, so shared by every instance; it chooses whose profile is shown unless
    /// showLocalPlayerOnly is set.
    /// </summary>
    public static Profile ProfileToShow;
    public bool IsMyProfile { get; private set; }

    public bool showLocalPlayerOnly = true;
    public Text Username;
    public TextMeshProUGUI Rank;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI Xp;
    public TextMeshProUGUI XpAdd;
    public TextMeshProUGUI LeagueName;
    public CarPreviewController carPreview;

    public Image XpBar;
    public Image PlayerIcon;
    public Image leagueIcon;
    public Image leagueGFX;
    public Sprite DefaultPlayerIcon;

    public GameObject statsItem;
    public Button FacebookButton;
    public Button SocialButton;
    public GameObject nameEditButton;

    /// <summary>
    /// One container per instantiated stat row, built once in Awake; it stays empty without a
    /// statsItem prefab, and UpdateStats then does nothing.
    /// </summary>
    private List<StatsContainer> statsItems = new List<StatsContainer>();
    public Transform statsRoot;
    public GameObject loginRoot;

    public TextMeshProUGUI clanName;
    public TextMeshProUGUI clanRank;
    public Image clanBG;
    public Image clanIcon;
    public GameObject clanRoot;
    public GameObject noClanRoot;
    public GameObject messageRoot;
    public float delay = 0f;

    private ActionHandler actionHandler;

    void Awake() {
        // Runs the delayed sound and the experience roll animations.
        actionHandler = gameObject.AddComponent<ActionHandler>();
        InitStatItems();
    }

    void OnEnable() {
        UpdateInfo();
        // Subscribed only while enabled; UpdateInfo runs here too so the panel is current when
        // shown.
        Backend.OnLogin += OnLogin;
        ProfileHelper.OnProfileChanged += UpdateInfo;
        EconomyHelper.OnEconomyChanged += UpdateInfo;
        SettingsManager.Setting.OnSettingChanged += OnSettingsChanged;
        AccountHelper.OnAccountChanged += UpdateInfo;
    }

    void OnDisable() {
        Backend.OnLogin -= OnLogin;
        ProfileHelper.OnProfileChanged -= UpdateInfo;
        EconomyHelper.OnEconomyChanged -= UpdateInfo;
        SettingsManager.Setting.OnSettingChanged -= OnSettingsChanged;
        AccountHelper.OnAccountChanged -= UpdateInfo;
    }

    private void OnSettingsChanged(string key) {
        if(key == "profilePicture") {
            UpdateInfo();
        }
    }

    void InitStatItems() {
        if (statsItem != null) {
            // Five rows, matching the five stats UpdateStats collects.
            for (int i = 0, len = 5; i < len; i++) {
                GameObject go = GameObject.Instantiate(statsItem);
                go.transform.SetParent(statsRoot, false);
                statsItems.Add(new StatsContainer(go));
            }
        }
    }

    #region Menu Logic

    void Update() {
        if (FacebookButton != null) {
            bool facebook = !string.IsNullOrEmpty(Profile.GetProfile().root.GetString("facebook"));
            // Login is offered only on the local profile and only while no facebook id is stored
            // for the local player.
            FacebookButton.interactable = (IsMyProfile && facebook == false);
            FacebookButton.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get(facebook ? "LOGGED_IN" : "LOGIN");
        }

        if (SocialButton != null) {
            SocialButton.interactable = (IsMyProfile && !Social.localUser.authenticated);
            SocialButton.GetComponentInChildren<TextMeshProUGUI>().text = ScriptLocalization.Get(Social.localUser.authenticated ? "LOGGED_IN" : "LOGIN");
        }

        if (nameEditButton != null) {
            nameEditButton.SetActive(IsMyProfile);
        }
    }

    void OnLogin(bool success) {
        UpdateInfo();
    }
    #endregion
    public void UpdateInfo() {
        Profile profile = ProfileToShow;

        if (showLocalPlayerOnly || profile == null) {
            profile = Profile.GetProfile();
        }

        // Uses the same condition that picked the local profile above, so IsMyProfile matches the
        // profile shown.
        IsMyProfile = (showLocalPlayerOnly || ProfileToShow == null);


        if(loginRoot != null) {
            loginRoot.SetActive(IsMyProfile);
        }

        ExperienceManager.ExperienceLevel xp = null;

        if(IsMyProfile) {
            xp = ExperienceManager.Instance.GetExperienceLevel();
        } else {
            // Another player's experience comes from its "exp" JSON, with lastExpGiven zeroed so
            // no roll plays.
            xp = ExperienceManager.Instance.GetExperienceLevel(profile.root.GetJson("exp"));
            xp.lastExpGiven = 0;
            Debug.Log("was not my profile");
        }
        

        // Roll duration grows with the gain: 250 gives 1 after clamping, 750 gives 1.5, 1000 or
        // more gives 2.
        float speed = Mathf.Clamp(xp.lastExpGiven / 500f, 1f, 2f);
        if(Level != null) {
            // Restores the level label scale that the level-up pulse below changes.
            Level.gameObject.transform.localScale = Vector3.one;
        }

        if (IsMyProfile && xp.lastExpGiven > 0) {
            ExperienceManager.ExperienceLevel exp = xp;

            // Plays the EXP_LOOP sound after the same delay as the number roll.
            actionHandler.Delay(delay).Func(gameObject, 
               (GameObject go) => {
                    SoundManager.Instance.PlaySound("EXP_LOOP");
               },
               null,
               0f, Easing.EasingType.LINEAR);

            // Current experience below the amount just given means the gain crossed a level
            // boundary.
            if(xp.currentExperience < xp.lastExpGiven) {
                Debug.Log("Show XP animation with level up");
                // The roll starts in the previous level, short of its requirement by the part of
                // the gain spent there: current 100 and given 300 gives -200, so it starts 200
                // below full.
                int missing = (xp.currentExperience - xp.lastExpGiven);
                exp = ExperienceManager.Instance.previousExpLevel;
                exp.currentExperience = exp.nextLevelExperience + missing;
                UpdateXP(exp);
                int startXP = exp.currentExperience;

                actionHandler.Delay(delay).RollNumber(0, xp.lastExpGiven,
                    (int xpChange) => {
                        exp.currentExperience = startXP + xpChange;
                        if (exp.currentExperience >= exp.nextLevelExperience) {
                            exp = xp;
                            exp.currentExperience = exp.currentExperience - exp.nextLevelExperience;
                            // On reaching the previous requirement the display switches to the
                            // current level and startXP becomes minus the roll so far, so counting
                            // restarts from zero; in the example the switch comes at a roll of
                            // about 200 and the roll ends near 100.
                            startXP = -xpChange;

                            if (Level != null) {
                                Vector3 scale = Level.transform.localScale;
                                Vector3 scaleGrow = scale * 2;
                                // Pulses the level label to twice its size over 0.2 s, then back
                                // over 0.5 s.
                                actionHandler.ScaleTo(Level.gameObject, scale, scaleGrow, 0.2f, Easing.EasingType.EASE_OUT).ScaleTo(Level.gameObject, scaleGrow, scale, 0.5f, Easing.EasingType.EASE_OUT);
                            }
                        }

                        UpdateXP(exp);
                    }, speed, Easing.EasingType.SINE_OUT);
            } else {
                // No level crossed: the display starts at the experience before the gain, so
                // current 400 and given 150 rolls from 250 to 400.
                exp.currentExperience -= xp.lastExpGiven;
                UpdateXP(exp);
                int startXP = exp.currentExperience;

                actionHandler.Delay(delay).RollNumber(0, xp.lastExpGiven,
                    (int xpChange) => {
                        exp.currentExperience = startXP + xpChange;
                        UpdateXP(exp);
                    }, speed, Easing.EasingType.SINE_OUT);
            }
        } else {
            UpdateXP(xp);
        }

        UpdateStats(profile);

        // A missing clanTag falls back to the text "null", which is read as no clan.
        string clanTag = profile.root.GetString("clanTag", "null");
        bool clan = clanTag != "null";

        if (Username != null) {
            Username.text = Utils.UsernameWithClanTag(profile.GetUsername(), 
                (clan ? profile.root.GetString("clanTag", string.Empty) : string.Empty)); 
        }

        if(clanRoot != null) {
            clanRoot.SetActive(clan);
        }

        if(noClanRoot != null) {
            noClanRoot.SetActive(!clan);
        }

        if(clan) {
            Debug.Log("profile stuff: " + profile.root.ToString());
            JsonObject icon = profile.root.GetJson("clanIcon");

            if (clanName != null) {
                clanName.text = "<color=green>[" + profile.root.GetString("clanTag", string.Empty) + "]</color> " + profile.root.GetString("clanName", string.Empty);
            }

            if (clanBG != null) {
                // Hex FF0000 is used when the clan icon has no colour.
                clanBG.color = ChatItem.HexToColor(icon.GetString("color", "FF0000"));
            }

            if (clanIcon != null) {
                // iconID indexes the shared clanIcons array; a missing id uses the first entry.
                clanIcon.sprite = MenuStateController.Instance.clanIcons[icon.GetInt("iconID", 0)];
            }

            if(clanRank != null) {
                clanRank.text = "-";
            }
        }

        if (Rank != null) {
            Rank.text = (profile.root.GetInt("rank", 0)).ToString();
        }

        // The league is chosen from the rank, default 0; without a match the league widgets keep
        // their old content.
        LeagueDef account_league = LeagueManager.Instance.GetLeague(profile.root.GetInt("rank", 0));
        if (account_league != null) {
            if(leagueIcon != null) {
                leagueIcon.sprite = account_league.leagueIcon;
            }
            if(leagueGFX != null) {
                leagueGFX.sprite = account_league.leagueGFX;
            }
            if (LeagueName != null) {
                LeagueName.text = ScriptLocalization.Get(account_league.leagueID).ToUpper();
            }
        }

        if (carPreview != null) {
            StoredCar car = CarManager.Instance.FindCar(profile.profile.GetString("car"));
            string prefabName = car.prefabName;
            int skinIndex = car.GetSkinId(profile.profile.GetString("skin"));
            carPreview.UpdateCar(prefabName, skinIndex);
        }

        if (PlayerIcon != null) {
            // The default icon shows at once; a loaded picture replaces it only if one arrives and
            // the object and image still exist.
            PlayerIcon.sprite = DefaultPlayerIcon;
            Profile.GetProfilePic(profile.profile.GetString("facebook"), profile.profile.GetString("social"), (sprite) => {
                if(gameObject != null) {
                    if (PlayerIcon != null && sprite != null) {
                        PlayerIcon.sprite = sprite;
                    }
                }

            }, ProfilePictureSize.LARGE);
        }

        if (XpBar != null) {
            Debug.Log("profiledata: reset xp");
            // Panels with an XP bar clear the given experience after it has been read above.
            ExperienceManager.Instance.ResetGivenExp();
        }

        if(messageRoot != null && NewsHelper.Instance != null) {
            messageRoot.SetActive(NewsHelper.Instance.HasNewMessages());
        }
    }

    private void UpdateXP(ExperienceManager.ExperienceLevel exp) {

        // A zero requirement is raised to 1 to avoid dividing by zero; this writes into the passed
        // object.
        if(exp.nextLevelExperience == 0) {
            exp.nextLevelExperience = 1;
        }

        // For example 250 of 1000 gives progress 0.25.
        exp.progress = ((float)exp.currentExperience/(float)exp.nextLevelExperience);

        if (Xp != null) {
            // Negative amounts display as 0.
            Xp.text = Mathf.Max(exp.currentExperience, 0) + "/" + exp.nextLevelExperience;
        }

        if (Level != null) {
            Level.text = (exp.currentLevel).ToString();
        }

        if (XpBar != null) {
            RectTransform rect_trans = XpBar.GetComponent<RectTransform>();
            Vector2 size = (rect_trans.transform.parent.GetComponent<RectTransform>().rect.size);
            // Bar width is progress times the parent's width; 0.25 of a 400-wide parent gives 100.
            rect_trans.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x * exp.progress);
        }

        if (XpAdd != null) {
            // The gain label is left unchanged when nothing was given.
            if (exp.lastExpGiven > 0) {
                XpAdd.text = "+" + exp.lastExpGiven;
            }
        }
    }

    public void UpdateStats(Profile p) {
        if(statsItems.Count == 0) {
            return;
        }
        List<string> keys = new List<string>();
        List<string> values = new List<string>();     

        // For example 93784 seconds shows as "1d 2h 3min".
        int timePlayed = p.profile.GetInt("timePlayed");
        TimeSpan t = TimeSpan.FromSeconds(timePlayed);

        keys.Add(ScriptLocalization.Get("LEGENDARY_TROPHIES") + ": ");
        values.Add(p.root.GetInt("legendaryTrophies").ToString());

        keys.Add(ScriptLocalization.Get("TIME_PLAYED") + ": ");
        values.Add(string.Format("{0}d {1}h {2}min", t.Days, t.Hours, t.Minutes));

        keys.Add(ScriptLocalization.Get("WINS") + ": ");
        values.Add(p.root.GetInt("wins").ToString());

        keys.Add(ScriptLocalization.Get("TOTAL_EXPERIENCE") + ": ");
        // Local total experience is read from the latest economy response, another player's from
        // the profile's "exp" JSON.
        if(IsMyProfile) {
            values.Add(EconomyHelper.LatestResponse.GetJson("xp").GetInt("totalXP", 0).ToString());
        } else {
            values.Add(p.root.GetJson("exp").GetInt("totalXP", 0).ToString());
        }


        keys.Add(ScriptLocalization.Get("CARS_UNLOCKED") + ": ");
        // The unlocked count defaults to 1 and is shown over the number of cars CarManager knows.
        values.Add(p.profile.GetInt("unlockedCarCount", 1) + "/" + CarManager.Instance.Cars.Count);

        // Rows beyond the collected stats are hidden; with five rows and five stats every row is
        // shown.
        for(int i = 0; i < statsItems.Count; i++) {

            if(i < keys.Count) {
                statsItems[i].item.SetActive(true);
                statsItems[i].description.text = keys[i];
                statsItems[i].value.text = values[i];
            } else {
                statsItems[i].item.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Row holding the instantiated object and its first two text components, the first for the
    /// stat name and the second for its value; a prefab with fewer than two throws here.
    /// </summary>
    public struct StatsContainer {
        public GameObject item;
        public TextMeshProUGUI description;
        public TextMeshProUGUI value;

        public StatsContainer(GameObject statsItem) {
            var comps = statsItem.GetComponentsInChildren<TextMeshProUGUI>();
            this.item = statsItem;
            this.description = comps[0];
            this.value = comps[1];
        }
    }
}
