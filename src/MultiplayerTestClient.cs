/*
 * Makes the app run as a bot account that keeps playing matches without a person. The first
 * instance persists across scenes and sets the Backend device type. Its event handlers then act on
 * the game's progress: after login they set a random bot username, when a player car spawns they
 * switch it to full-difficulty AI, and when a rank update arrives they return to the menu. Update
 * polls every 5 seconds to leave the splash screen or to start matchmaking from the menu.
 */
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Sets the backend to a test device and keeps playing matches as a bot
/// </summary>
public class MultiplayerTestClient : MonoBehaviour
{
    public static MultiplayerTestClient Instance;

    public Backend.DeviceType deviceType = Backend.DeviceType.TEST_DEVICE;

    private void Awake()
    {
        // Only the first instance subscribes to events and survives scene loads; any later copy
        // destroys its own GameObject at once.
        if(Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(this);
            FindObjectOfType<Backend>().deviceType = deviceType;

            GameManager.OnCarInstantiated += OnCarInstantiated;
            RankSystem.OnRankUpdate += OnRankReceived;
            Backend.OnLogin += OnBackendLogin;

            Debug.Log("MultiplayerTestClient: set Backend.UseTestDeviceID = true");
        }
        else
        {
            DestroyImmediate(gameObject);
        }
    }

    private void OnDestroy()
    {
        GameManager.OnCarInstantiated -= OnCarInstantiated;
        RankSystem.OnRankUpdate -= OnRankReceived;
        Backend.OnLogin -= OnBackendLogin;
    }

    /// <summary>
    /// Compares with object ==, so a match needs the same reference or the same boxed value
    /// semantics as that operator gives.
    /// </summary>
    bool ContainsValue(JsonArray arr, string key, object val)
    {
        foreach (JsonObject obj in arr)
        {
            if(obj.ContainsKey(key))
            {
                if(obj[key] == val)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// On a successful login, picks one name from the list and may append random digits from 1 to
    /// 9, then uploads it and flags the profile metadata with isBot.
    /// </summary>
    void OnBackendLogin(bool success)
    {
        if(success)
        {
            string[] names = new[]
            {
                "Jake", "NotABot", "Driver", "Master", "CheeseHole", "CombatVeteran", "DriftKing", "Somename"
            };

            string username = names[Random.Range(0, names.Length)];

            for (int i = 0; i < Random.Range(3, 6); i++)
            {
                if (Random.Range(0, 99) >= 50)
                {
                    username += Random.Range(1, 10);
                }
            }

            ProfileHelper.SetObject("username", username, true);
            ProfileHelper.Upload();
            MyPlayer.Me.Username = username;
            MyPlayer.Me.SetMetadataItem("isBot", true);
        }
    }

    private void OnRankReceived(int deltaRank)
    {
        // Waits 3 seconds after a rank update arrives, then loads the main menu.
        Invoke("BackToMenu", 3f);
    }

    void BackToMenu()
    {
        SceneManager.LoadScene(Singleton.mainmenuScene);
        // Resetting the timer delays the next matchmaking attempt by a full 5 seconds after
        // returning to the menu.
        timer = 0;
    }

    float timer;
    private void Update()
    {
        string scene = SceneManager.GetActiveScene().name;
        bool inMenu = scene == Singleton.mainmenuScene;

        timer += Time.deltaTime;

        // Runs every 5 seconds. In the main menu it hides any open rewards panel and opens
        // matchmaking; on the splash screen it moves to the main menu.
        if(timer >= 5f)
        {
            if(inMenu)
            {
                var rewards = FindObjectOfType<RaceRewardsController>();

                if(rewards != null)
                {
                    rewards.gameObject.SetActive(false);
                }

                MenuStateController.Instance.OpenMenu(MenuState.MATCHMAKING);
            }
            else if(scene == Singleton.splashScene)
            {
                SplashMenuController.Instance.LoadMainMenu();
            }

            timer = 0;
        }

        if (!inMenu)
        {
            // Any non-menu scene open for more than 900 seconds is abandoned by reloading the main
            // menu.
            if (Time.timeSinceLevelLoad > 900f)
            {
                SceneManager.LoadScene(Singleton.mainmenuScene);
            }

            return;
        }
    }

    private void OnCarInstantiated(ArcadeCarController obj)
    {
        // Only the player's own car is switched to AI, with bot difficulty set to 1.
        if(obj.IsPlayer())
        {
            Debug.Log("Set test client controltype to AI");
            obj.input.controlType = ControlType.AI;
            obj.GetComponent<CarAIController>().SetBotDifficulty(1f);
        }
    }
}
