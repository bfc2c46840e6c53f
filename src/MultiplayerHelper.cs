/*
 * Sits between game code and a networking layer. Disconnect, JoinRoom, GetRoomList and the
 * metadata methods invoke the hooks subscribed to the *Func events. The networking layer reports
 * back through the underscore-prefixed methods, which update IsConnected and IsJoiningRoom, the
 * GameRoom.CurrentRoom player list and bot control, then raise the matching public events. The
 * single MonoBehaviour instance subscribes to race, garage and rank events, and while in a room
 * its Update pushes player and room metadata on a timer. Ping samples and a server clock reference
 * live in static fields shared by all callers.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using SimpleJson;
using UnityEngine;

public class MultiplayerHelper : MonoBehaviour
{
  /// <summary>
  /// Set only by the first Awake; later instances leave it and the event subscriptions untouched.
  /// </summary>
  public static MultiplayerHelper Instance;

  public static string CurrentRegion;

  private static int _ping;

  public static int OnlinePlayerCount;

  /// <summary>
  /// Local Time.realtimeSinceStartup at the moment ServerTime was last set; paired with serverTime
  /// so the getter can extrapolate.
  /// </summary>
  private static decimal serverTimeReceived;

  private static decimal serverTime;

  /// <summary>
  /// Realtime of the last sample added to pingHistory; throttles sampling to one per second.
  /// </summary>
  private static float lastPingTime;

  public static List<GameRoom> Rooms = new List<GameRoom>();

  /// <summary>
  /// Cleared on every JoinRoom, so GetAveragePingMs describes only the current room session.
  /// </summary>
  private static List<int> pingHistory = new List<int>();

  /// <summary>
  /// Seconds between metadata pushes in Update; the timer keeps its remainder, so pushes stay on
  /// this rate.
  /// </summary>
  public float metadataSyncRate = 1f;

  private float metadataTimer;

  public static event Action OnConnectionDropped;

  public static event Action OnDisconnected;

  public static event Action OnJoinedRoom;

  public static event Action OnJoinRoomFailed;

  public static event Action<string> OnRoomsUpdated;

  public static event Action<MyPlayer> OnPlayerConnected;

  public static event Action<MyPlayer> OnPlayerDisconnected;

  public static event Action OnKickedFromRoom;

  public static event Action<MyPlayer> OnMasterChanged;

  public static event Action<int> OnPingUpdated;

  /// <summary>
  /// The *Func events are hooks the networking layer subscribes to; the public methods below invoke
  /// them directly to send requests.
  /// </summary>
  public static event Action DisconnectFunc;

  public static event Action<string> JoinRoomFunc;

  public static event Action GetRoomListFunc;

  public static event Action UpdatePlayerMetadataFunc;

  public static event Action UpdateRoomMetadataFunc;

  public static bool IsConnected { get; private set; }

  public static bool IsJoiningRoom { get; private set; }

  /// <summary>
  /// Requires both a connection and a room object. JoinRoom creates the room before the join
  /// completes, so IsInRoom stays false until _OnJoinedRoom sets IsConnected.
  /// </summary>
  public static bool IsInRoom
  {
    get
    {
      if (IsConnected)
        return GameRoom.CurrentRoom != null;
      return false;
    }
  }

  public static bool AllPlayersConnected
  {
    get
    {
      // Fails fast unless a match was found and the room holds at least as many players as the
      // matchmaking list. Then every listed name must resolve to a room player that already has a
      // CarName.
      if (!MultiplayerHelper.IsInRoom || !MatchmakingHelper.Instance.MatchFound || GameRoom.CurrentRoom == null || GameRoom.CurrentRoom.Players.Count < MatchmakingHelper.Instance.PlayerList.Length)
        return false;
      foreach (string player in MatchmakingHelper.Instance.PlayerList)
      {
        MyPlayer myPlayer = GameRoom.CurrentRoom.FindPlayer(player);
        if (myPlayer == null || string.IsNullOrEmpty(myPlayer.CarName))
          return false;
      }
      return true;
    }
  }

  public static int Ping
  {
    get
    {
      return MultiplayerHelper._ping;
    }
    set
    {
      MultiplayerHelper._ping = value;
      // Routing through _OnPingUpdated both samples history and raises OnPingUpdated on every
      // assignment.
      MultiplayerHelper._OnPingUpdated(value);
    }
  }

  public static decimal ServerTime
  {
    get
    {
      // Extrapolates from the last server value by adding local elapsed seconds: set to 5000 at
      // realtime 10, read at realtime 12.5, it returns 5002.5.
      return MultiplayerHelper.serverTime + (decimal) Time.realtimeSinceStartup - MultiplayerHelper.serverTimeReceived;
    }
    set
    {
      MultiplayerHelper.serverTime = value;
      MultiplayerHelper.serverTimeReceived = (decimal) Time.realtimeSinceStartup;
    }
  }

  public static float MetadataSyncRate
  {
    get
    {
      return MultiplayerHelper.Instance.metadataSyncRate;
    }
  }

  private void Awake()
  {
    if (MultiplayerHelper.Instance != null)
      return;
    MultiplayerHelper.Instance = this;
    // Static handlers are attached once by the first instance; the instance handlers are bound to
    // it.
    Race.OnCountdownStart += MultiplayerHelper.OnCountdownStart;
    Race.OnPlayerFinished += MultiplayerHelper.OnPlayerFinished;
    Race.OnRaceEnd += this.OnRaceEnd;
    Race.OnResetGame += this.OnRaceReset;
    GarageController.OnGarageClosed += this.OnGarageClosed;
    RankSystem.OnRankUpdate += this.OnRankUpdate;
  }

  private void OnRankUpdate(int deltaRank)
  {
    // Any rank update disconnects, whatever the size or sign of deltaRank.
    MultiplayerHelper.Disconnect();
  }

  private void OnRaceReset()
  {
    if (GameRoom.CurrentRoom == null)
      return;
    // Zeroes the lap-check total time of every player that has a car.
    foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
    {
      if (player.Car != null)
        player.Car.lapCheck.TotalTime = 0.0f;
    }
  }

  private void OnDestroy()
  {
    Race.OnCountdownStart -= MultiplayerHelper.OnCountdownStart;
    Race.OnPlayerFinished -= MultiplayerHelper.OnPlayerFinished;
    Race.OnRaceEnd -= this.OnRaceEnd;
    Race.OnResetGame -= this.OnRaceReset;
    GarageController.OnGarageClosed -= this.OnGarageClosed;
    RankSystem.OnRankUpdate -= this.OnRankUpdate;
  }

  private void Update()
  {
    if (!MultiplayerHelper.IsInRoom)
      return;
    // A kick is acted on only in the main menu: listeners are told first, then the connection is
    // dropped.
    if (Utils.IsMainMenu() && GameRoom.CurrentRoom.IsPlayerKicked(MyPlayer.Me))
    {
      if (MultiplayerHelper.OnKickedFromRoom != null)
        MultiplayerHelper.OnKickedFromRoom();
      MultiplayerHelper.Disconnect();
    }
    this.metadataTimer += Time.deltaTime;
    if (this.metadataTimer < this.metadataSyncRate)
      return;
    // Subtracting instead of zeroing keeps the overshoot: with rate 1 and the timer at 1.02, the
    // push fires and 0.02 carries over.
    this.metadataTimer -= this.metadataSyncRate;
    // In the main menu, player metadata is sent on every tick; elsewhere only when it has changed.
    if (Utils.IsMainMenu() || MyPlayer.Me.HasChanged)
      MyPlayer.Me.UpdateMetadata();
    if (!MyPlayer.Me.IsMaster)
      return;
    // Only the master initialises and publishes room metadata, initialising the room lazily if no
    // one has yet.
    if (!GameRoom.CurrentRoom.IsInited())
      GameRoom.CurrentRoom.InitRoom();
    // Mirrors the player rule: room metadata is pushed on every tick in the main menu, otherwise
    // only when changed.
    if (!Utils.IsMainMenu() && !GameRoom.CurrentRoom.HasChanged)
      return;
    GameRoom.CurrentRoom.UpdateMetadata();
  }

  private void OnRaceEnd()
  {
    if (GameRoom.CurrentRoom == null)
      return;
    foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
    {
      // Clamps negative totals to zero, for local players only.
      if (player.IsLocal && player.TotalTime < 0.0f)
        player.TotalTime = 0.0f;
    }
  }

  private void OnGarageClosed()
  {
    MyPlayer.Me.SetBasicMetadata();
  }

  private static void OnCountdownStart(float time)
  {
    MultiplayerHelper.ClearMetadata();
  }

  private static void OnPlayerFinished(ArcadeCarController car, float time)
  {
    // Only local players record their own finish time; a remote car reaching here is just logged.
    if (car.player.IsLocal)
      car.player.TotalTime = time;
    else
      Debug.LogError("Player not local: " + car.name);
  }

  public static void ClearMetadata()
  {
    Debug.Log("Clear metadata");
    // In a room, this resets each local player's metadata, the master's Results and the
    // disconnected-player list. Without a room, it resets only the local player.
    if (GameRoom.CurrentRoom != null)
    {
      foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
      {
        if (player.IsLocal)
        {
          player.ClearMetadata();
          Debug.Log("Clear metadata for " + player.ToString());
        }
      }
      if (MyPlayer.Me.IsMaster)
        GameRoom.CurrentRoom.Results = null;
      GameRoom.CurrentRoom.DisconnectedPlayers.Clear();
    }
    else
      MyPlayer.Me.ClearMetadata();
  }

  public static void Disconnect()
  {
    // Sends the request through the hook, then resets local state at once rather than waiting for
    // a callback.
    MultiplayerHelper.DisconnectFunc();
    MultiplayerHelper._OnDisconnected();
  }

  public static void JoinRoom(string region, string room)
  {
    if (MultiplayerHelper.IsInRoom)
      Debug.LogError("Cannot join room, already in room");
    else if (MultiplayerHelper.IsJoiningRoom)
    {
      Debug.LogError("Cannot join room, already joining room");
    }
    else
    {
      // State is set before the hook runs, so the callbacks find IsJoiningRoom true, an empty ping
      // history and a fresh room object.
      MultiplayerHelper.CurrentRegion = region;
      MultiplayerHelper.IsJoiningRoom = true;
      MultiplayerHelper.pingHistory.Clear();
      GameRoom.CurrentRoom = new GameRoom(room);
      MultiplayerHelper.JoinRoomFunc(room);
    }
  }

  public static void GetRoomList()
  {
    MultiplayerHelper.GetRoomListFunc();
  }

  public static void KickPlayer(MyPlayer player)
  {
    if (!MultiplayerHelper.IsInRoom)
      Debug.LogError("Cannot kick player, not in room");
    else if (!MyPlayer.Me.IsMaster)
    {
      Debug.LogError("Cannot kick player, not master");
    }
    else
    {
      GameRoom.CurrentRoom.KickPlayer(player);
    }
  }

  public static void UpdatePlayerMetadata()
  {
    if (!MultiplayerHelper.IsInRoom)
      return;
    MultiplayerHelper.UpdatePlayerMetadataFunc();
  }

  public static void UpdateRoomMetadata()
  {
    if (!MultiplayerHelper.IsInRoom)
      return;
    if (MyPlayer.Me.IsMaster)
      MultiplayerHelper.UpdateRoomMetadataFunc();
    else
      Debug.LogError("Cannot update room metadata because not master");
  }

  /// <summary>
  /// Leaves GameRoom.CurrentRoom in place, but IsInRoom still reads false because IsConnected is
  /// cleared.
  /// </summary>
  private static void Reset()
  {
    MultiplayerHelper.IsConnected = false;
    MultiplayerHelper.IsJoiningRoom = false;
    MultiplayerHelper.Rooms.Clear();
  }

  public static void _OnConnectionDropped()
  {
    if (MultiplayerHelper.OnConnectionDropped == null)
      return;
    MultiplayerHelper.OnConnectionDropped();
  }

  public static void _OnDisconnected()
  {
    // The flag is read before Reset clears it, so OnDisconnected fires only for a real connection;
    // disconnecting mid-join raises nothing.
    bool isConnected = MultiplayerHelper.IsConnected;
    MultiplayerHelper.Reset();
    if (!isConnected || MultiplayerHelper.OnDisconnected == null)
      return;
    MultiplayerHelper.OnDisconnected();
  }

  public static void _OnJoinRoomFailed()
  {
    MultiplayerHelper.Reset();
    if (MultiplayerHelper.OnJoinRoomFailed == null)
      return;
    MultiplayerHelper.OnJoinRoomFailed();
  }

  public static void _OnJoinedRoom()
  {
    MultiplayerHelper.IsConnected = true;
    MultiplayerHelper.IsJoiningRoom = false;
    if (MultiplayerHelper.OnJoinedRoom == null)
      return;
    MultiplayerHelper.OnJoinedRoom();
  }

  public static void _OnRoomsUpdated(string region)
  {
    if (MultiplayerHelper.OnRoomsUpdated == null)
      return;
    MultiplayerHelper.OnRoomsUpdated(region);
  }

  public static void _OnPlayerConnected(MyPlayer player)
  {
    // A player ID already in the room is rejected with an error and no event.
    foreach (MyPlayer roomPlayer in GameRoom.CurrentRoom.Players)
    {
      if (roomPlayer.ID == player.ID)
      {
        Debug.LogError("Player joined, but already in room! " + player.ToString());
        return;
      }
    }
    GameRoom.CurrentRoom.Players.Add(player);
    // Basic metadata is set only for the local player, and the room is initialised only if that
    // player is master.
    if (player.IsMe)
    {
      player.SetBasicMetadata();
      if (player.IsMaster)
        GameRoom.CurrentRoom.InitRoom();
    }
    MultiplayerHelper.UpdateData();
    if (MultiplayerHelper.OnPlayerConnected == null)
      return;
    MultiplayerHelper.OnPlayerConnected(player);
  }

  /// <summary>
  /// Publishes bot metadata, room metadata when master, and the local player's own metadata, in
  /// that order.
  /// </summary>
  private static void UpdateData()
  {
    MyPlayer.UpdateBotMetadata();
    if (MyPlayer.Me.IsMaster)
      GameRoom.CurrentRoom.UpdateMetadata();
    MyPlayer.Me.UpdateMetadata();
  }

  public static void _OnPlayerDisconnected(MyPlayer player)
  {
    // The player moves to DisconnectedPlayers rather than being dropped, so results can still
    // refer to them.
    GameRoom.CurrentRoom.Players.Remove(player);
    GameRoom.CurrentRoom.DisconnectedPlayers.Add(player);
    player.IsConnected = false;
    // Once the race has finished, a leaver's car stays visible.
    if (player.Car != null && Race.Instance.RaceState != Race.State.FINISHED)
      player.Car.gameObject.SetActive(false);
    if (MyPlayer.Me.IsMaster)
      GameRoom.CurrentRoom.UpdateMetadata();
    if (MultiplayerHelper.OnPlayerDisconnected == null)
      return;
    MultiplayerHelper.OnPlayerDisconnected(player);
  }

  public static void _OnMasterSwitched(MyPlayer newMaster)
  {
    GameRoom.CurrentRoom.MasterClient = newMaster;
    // Bots are driven by the master's client: the new master takes them over, and every other
    // client stops simulating them.
    if (newMaster.IsMe)
      MultiplayerHelper.EnableBots();
    else
      MultiplayerHelper.DisableBots();
    MyPlayer.UpdateBotMetadata();
    if (MultiplayerHelper.OnMasterChanged == null)
      return;
    MultiplayerHelper.OnMasterChanged(newMaster);
  }

  private static void EnableBots()
  {
    if (GameRoom.CurrentRoom == null)
      return;
    foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
    {
      if (player.Car != null && player.IsMultiplayerBot)
      {
        // A missing "difficulty" field falls back to 0.
        player.Car.ActivateBot(player.Metadata.GetFloat("difficulty", 0.0f));
        // A bot taken over mid-race, past lap one or more than 3 seconds in, may skip its next
        // checkpoint without penalty.
        if (Race.Instance.RaceState == Race.State.STARTED && (player.Car.lapCheck.CurrentLap > 1 || Race.Instance.Timer > 3.0f))
        {
          player.Car.lapCheck.allowNextMissedCheckpoint = true;
          Debug.Log("Set allow next checkpoint miss to " + player.Username);
        }
        // During the waiting phase, bots copy the local player's ready state.
        if (Race.Instance.RaceState == Race.State.WAITING && MyPlayer.Me.IsReadyToRace)
          player.IsReadyToRace = true;
      }
    }
    // The local player now carries all multiplayer bots in its sent data.
    MyPlayer.Me.IncludePlayersInData = GameRoom.CurrentRoom.GetMultiplayerBots();
  }

  private static void DisableBots()
  {
    foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
    {
      if (player.Car != null && player.IsMultiplayerBot)
        player.Car.DisableBot();
    }
    // Clears the bot list that EnableBots attached to the local player.
    MyPlayer.Me.IncludePlayersInData.Clear();
  }

  public static void _OnPingUpdated(int ping)
  {
    // History gets at most one sample per second of realtime, but listeners hear every update.
    if ((double) Time.realtimeSinceStartup - (double) MultiplayerHelper.lastPingTime >= 1.0)
    {
      MultiplayerHelper.pingHistory.Add(ping);
      MultiplayerHelper.lastPingTime = Time.realtimeSinceStartup;
    }
    if (MultiplayerHelper.OnPingUpdated == null)
      return;
    MultiplayerHelper.OnPingUpdated(ping);
  }

  public static void RemoveBots()
  {
    if (GameRoom.CurrentRoom == null)
      return;
    // Rebuilds the player list from non-bots only, clearing the bot lists each human carried.
    List<MyPlayer> humanPlayers = new List<MyPlayer>();
    foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
    {
      if (!player.IsMultiplayerBot)
      {
        player.IncludePlayersInData.Clear();
        humanPlayers.Add(player);
      }
    }
    GameRoom.CurrentRoom.Players = humanPlayers;
    MyPlayer.UpdateMasterBotMetadata();
  }

  public static void CreateCustomRaceBots()
  {
    // Fills empty seats up to MaxPlayers: with 8 seats and 5 players, it adds bots with IDs 100,
    // 200 and 300, named with the localized bot label and #1 to #3.
    int botCount = GameRoom.CurrentRoom.MaxPlayers - GameRoom.CurrentRoom.Players.Count;
    if (botCount <= 0)
      return;
    CustomConsole.Log("Creating " + botCount.ToString() + " multiplayer bots.", false);
    for (int index = 1; index <= botCount; ++index)
      GameRoom.CurrentRoom.Players.Add(MyPlayer.CreateMultiplayerBot(index * 100, ScriptLocalization.Get("BOT") + " #" + index));
    MyPlayer.UpdateMasterBotMetadata();
  }

  public static void CreateRacingLeagueBots(JsonArray botDefinitions)
  {
    CustomConsole.Log("Creating " + botDefinitions.Count + " multiplayer bots.", false);
    for (int index = 0; index < botDefinitions.Count; ++index)
    {
      JsonObject botDefinition = (JsonObject) botDefinitions[index];
      StoredCar car = CarManager.Instance.FindCar(botDefinition.GetString("car", CarManager.startingCar));
      // Missing fields get defaults: ID (index+1)*-10, giving -10 and -20 for the first two, name
      // "Player", rank 0, the starting car and difficulty 1.
      GameRoom.CurrentRoom.Players.Add(MyPlayer.CreateMultiplayerBot(botDefinition.GetInt("id", (index + 1) * -10), botDefinition.GetString("username", "Player"), botDefinition.GetInt("rank", 0), car, botDefinition.GetFloat("difficulty", 1f)));
    }
    MyPlayer.UpdateMasterBotMetadata();
  }

  public static JsonObject GetMultiplayerBotScores()
  {
    JsonObject botScores = new JsonObject();
    // Non-masters get an empty object; the master maps each online bot's ID string to its
    // TotalTime.
    if (MyPlayer.Me.IsMaster)
    {
      foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
      {
        if (player.PlayerType == MyPlayer.Type.ONLINE_BOT)
          botScores[player.ID.ToString()] = player.TotalTime;
      }
    }
    return botScores;
  }

  /// <summary>
  /// Builds Stats from the sampled history.
  /// </summary>
  public static Stats GetAveragePingMs()
  {
    Stats stats = new Stats();
    foreach (int ping in MultiplayerHelper.pingHistory)
      stats.AddValue(ping);
    return stats.Calculate();
  }
}
