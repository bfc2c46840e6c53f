/*
 * Tracks whether the player is in the custom race flow and drives the lobby around it. OnBegin and
 * OnEnd toggle IsCustomRace from menu and race events, and every other handler does nothing while
 * it is false. Joining a room or closing the settings or garage screens pushes room settings, but
 * only for the master. Join failures and disconnects show a popup and return to the join/create
 * menu. In the main menu, Update counts down once every player is ready and then loads the scene
 * named in the room metadata.
 */
using UnityEngine;

public class CustomRaceHelper : MonoBehaviour
{
    public static CustomRaceHelper Instance;
    public int StartGameWaitTime = 3;

    public bool IsCustomRace { get; private set; }
    public float StartGameTimer { get; private set; }
    /// <summary>
    /// Seconds left in the countdown, clamped at zero: with a wait time of 3 and a timer of 1.2,
    /// this gives 1.8.
    /// </summary>
    public float StartGameTimeLeft { get { return Mathf.Max(0, StartGameWaitTime - StartGameTimer); } }

    private bool botsCreated = false;
    private bool wasKicked = false;

    private void Awake()
    {
        // Only the first instance subscribes to the static events.
        if(Instance == null)
        {
            Instance = this;
            MultiplayerHelper.OnDisconnected += OnDisconnect;
            MultiplayerHelper.OnJoinedRoom += OnJoinedRoom;
            MultiplayerHelper.OnKickedFromRoom += OnKicked;
            MultiplayerHelper.OnJoinRoomFailed += OnFailedToJoinRoom;
            RoomCreateController.OnSettingsClosed += OnSettingsClosed;
            GarageController.OnGarageClosed += OnGarageClosed;
            MenuStateController.OnCustomRaceBegin += OnBegin;
            CustomRaceController.OnCustomRaceEnd += OnEnd;
        }
    }

    void OnDestroy()
    {
        MultiplayerHelper.OnDisconnected -= OnDisconnect;
        MultiplayerHelper.OnJoinedRoom -= OnJoinedRoom;
        MultiplayerHelper.OnKickedFromRoom -= OnKicked;
        MultiplayerHelper.OnJoinRoomFailed -= OnFailedToJoinRoom;
        RoomCreateController.OnSettingsClosed -= OnSettingsClosed;
        GarageController.OnGarageClosed -= OnGarageClosed;
        MenuStateController.OnCustomRaceBegin -= OnBegin;
        CustomRaceController.OnCustomRaceEnd -= OnEnd;
    }

    private void OnGarageClosed()
    {
        if (IsCustomRace == false)
        {
            return;
        }

        SetRoomSettings();
    }

    private void OnSettingsClosed()
    {
        if(IsCustomRace == false)
        {
            return;
        }

        SetRoomSettings();
    }

    private void OnDisconnect()
    {
        Debug.Log("custom race helper disconnect");
        if (IsCustomRace == false)
        {
            return;
        }
        // Cleared first so the countdown in Update stops. The message then depends on whether
        // OnKicked set wasKicked.
        IsCustomRace = false;
        if (Utils.IsMainMenu())
        {
            if (wasKicked)
            {
                OnError("Disconnected", "You were kicked");
            }
            else
            {
                OnError("Disconnected", "Connection was lost");
            }            
        }
    }

    private void OnJoinedRoom()
    {
        if (IsCustomRace == false)
        {
            return;
        }
        // Reset on each join so a later disconnect message reflects this room only.
        wasKicked = false;
        SetRoomSettings();
    }

    private void OnKicked()
    {
        if (IsCustomRace == false)
        {
            return;
        }

        wasKicked = true;
    }

    private void OnFailedToJoinRoom()
    {
        if (IsCustomRace == false)
        {
            return;
        }
        IsCustomRace = false;
        OnError("Error", "Failed to join room.");
    }

    private void Update()
    {
        if (IsCustomRace == false)
        {
            return;
        }

        if (!Utils.IsMainMenu())
        {
            return;
        }

        if (MultiplayerHelper.IsInRoom)
        {
            if(MyPlayer.Me.IsReadyForCustomRace)
            {
                // Readiness is withdrawn when the room has one player or none, so the countdown
                // cannot start alone.
                if(GameRoom.CurrentRoom.PlayerCount <= 1)
                {
                    MyPlayer.Me.IsReadyForCustomRace = false;
                }
            }
        }

        // The timer grows only while every player is ready; any frame without that resets it to 0,
        // so the countdown restarts in full.
        if (GameRoom.CurrentRoom != null && GameRoom.CurrentRoom.IsAllReadyForCustomRace)
        {
            StartGameTimer += Time.deltaTime;
            // With the default wait of 3, the scene loads after 3 seconds of uninterrupted
            // readiness; a missing "scene" disconnects instead.
            if (StartGameTimeLeft <= 0)
            {
                string scene = MyExtensions.GetString(GameRoom.CurrentRoom.Metadata, "scene", string.Empty);
                if (string.IsNullOrEmpty(scene))
                {
                    Debug.LogError("CustomRace: cannot open empty scene. Disconnect.");
                    OnError("Error", "Level not found");
                    MultiplayerHelper.Disconnect();                        
                }
                else
                {
                    GameManager.Multiplayer(GameManager.RaceType.CUSTOMRACE, scene);
                }
            }
        }
        else
        {
            botsCreated = false;
            StartGameTimer = 0;

            // While not everyone is ready, the master reopens the room if it has been closed.
            if(MultiplayerHelper.IsInRoom && MyPlayer.Me.IsMaster && !GameRoom.CurrentRoom.IsOpen)
            {
                GameRoom.CurrentRoom.IsOpen = true;
            }
        }
    }

    private void OnError(string title, string content)
    {
        PopupController.Instance.ShowPlainText(title, content);
        MenuStateController.Instance.OpenMenu(MenuState.JOIN_CREATE);
    }

    private void CreateBots()
    {
        if (botsCreated == false)
        {
            botsCreated = true;
            MultiplayerHelper.CreateCustomRaceBots();
        }
    }

    /// <summary>
    /// Only the master writes settings: the name comes from its username, max players and laps from
    /// settings, scene and random flag from the selected level, and the password from cloud prefs.
    /// </summary>
    private void SetRoomSettings()
    {
        if(GameRoom.CurrentRoom != null && MyPlayer.Me.IsMaster)
        {
            Debug.Log("Set room settings");
            GameRoom.CurrentRoom.FriendlyName = MyPlayer.Me.Username + "'s room";
            GameRoom.CurrentRoom.MaxPlayers = SettingsManager.GetInt("customRaceMaxPlayers");
            GameRoom.CurrentRoom.IsVisible = true;
            GameRoom.CurrentRoom.IsOpen = true;
            GameRoom.CurrentRoom.SetMetadataItem("scene", LevelManager.Instance.GetSelectedLevel().SceneName);
            GameRoom.CurrentRoom.SetMetadataItem("isRandom", LevelManager.Instance.IsSelectedLevelRandom);
            GameRoom.CurrentRoom.SetMetadataItem("laps", SettingsManager.GetInt("customRaceLapCount"));
            GameRoom.CurrentRoom.SetMetadataItem("password", CloudPlayerPrefs.Instance.GetString("roomPassword", string.Empty));
        }
    }

    private void OnEnd()
    {
        IsCustomRace = false;
    }

    private void OnBegin()
    {
        IsCustomRace = true;
    }
}
