/*
 * Connects the game's multiplayer layer to a network handler. While it is the enabled singleton,
 * it plugs its methods into MultiplayerHelper's function hooks and listens to NetHandler
 * connection events and incoming socket data. Joining runs an HTTP join-or-create request and then
 * opens a control websocket. Once that connects, a game channel is opened: a second websocket for
 * TCP, or a UDP socket whose address is fetched over HTTP. When that channel connects, the players
 * listed in the join response are registered and the room is reported as joined. Each frame in a
 * room, Update sends car state, resyncs server time, sends pings and re-requests missing metadata.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class CheetahImplementation : MonoBehaviour
{
    /// <summary>
    /// Selects the game channel: TCP uses the websocket "WS_Skidstorm_Game", UDP uses the socket
    /// "Skidstorm_Udp"; the control websocket "WS_Skidstorm_OutSide" is used in both cases.
    /// </summary>
    public enum ConnectionType
    {
        TCP,
        UDP
    }

    /// <summary>
    /// Set by the first component to be enabled; any other copy enabled while it is set registers
    /// nothing.
    /// </summary>
    public static CheetahImplementation Instance;
    public ConnectionType GameConnectionType = ConnectionType.UDP;
    /// <summary>
    /// Seconds between state sends; the default 1/15 gives roughly 15 sends per second.
    /// </summary>
    public float SendRate = 1.0f / 15.0f;
    public float ServerTimeSyncRate = 3.0f;
    public float PingInterval = 3f;
    public float RequestMetadataInterval = 1f;

    /// <summary>
    /// Payload appended after a header to form a keep-alive packet; IsPingPacket compares incoming
    /// game data against it so pings are not deserialized.
    /// </summary>
    private byte[] pingPacket = new byte[] { 1 };
    /// <summary>
    /// Reused outgoing ping buffer, reallocated only when the header length changes between calls.
    /// </summary>
    private byte[] udpPingPacket = null;
    /// <summary>
    /// Shared UDP header: 8 bytes of room id followed by 8 bytes of player id, rewritten in place
    /// on every GetUdpHeader call.
    /// </summary>
    private byte[] udpHeaderBytes = new byte[16];
    private float SendTimer = 0;
    /// <summary>
    /// Local time at which the last server time request was sent, used to halve the round trip when
    /// the reply arrives.
    /// </summary>
    private float serverTimeStart = 0;

    /// <summary>
    /// Parsed join response, read for "masterId" and "players"; UpdatePlayer overwrites its
    /// "masterId" with -1 once that master has been assigned.
    /// </summary>
    private SimpleJson.JsonObject roomResponse = null;
    private long roomId = 0;
    private float serverTimeSyncTimer = 0;
    private float pingTimer = 0;
    /// <summary>
    /// Master id from a master-change message whose player was not yet known; UpdatePlayer applies
    /// it when that player appears. -1 means nothing is pending.
    /// </summary>
    private int latestMasterId = -1;
    private float metadataTimer = 0;
    private float startTime = 0;

    private void OnEnable()
    {
        if (Instance == null)
        {
            Instance = this;
            MultiplayerHelper.DisconnectFunc += Disconnect;
            MultiplayerHelper.JoinRoomFunc += JoinRoom;
            MultiplayerHelper.GetRoomListFunc += GetRoomList;
            MultiplayerHelper.UpdatePlayerMetadataFunc += UpdatePlayerMetadata;
            MultiplayerHelper.UpdateRoomMetadataFunc += UpdateRoomMetadata;
            NetHandler.OnConnected += OnConnected;
            NetHandler.OnConnectionDropped += OnConnectionDropped;
            NetHandler.OnConnectionFailed += OnConnectionFailed;
            NetHandler.OnDisconnected += OnDisconnected;
            ReceiveSocketData.OnReceivedData += OnReceiveData;
            NetHandler.Instance.onStart();
        }
    }

    private void OnDisable()
    {
        // Only the registered instance unhooks, so disabling a duplicate leaves the active one
        // wired up.
        if (Instance != this)
        {
            return;
        }
        MultiplayerHelper.DisconnectFunc -= Disconnect;
        MultiplayerHelper.JoinRoomFunc -= JoinRoom;
        MultiplayerHelper.GetRoomListFunc -= GetRoomList;
        MultiplayerHelper.UpdatePlayerMetadataFunc -= UpdatePlayerMetadata;
        MultiplayerHelper.UpdateRoomMetadataFunc -= UpdateRoomMetadata;
        NetHandler.OnConnected -= OnConnected;
        NetHandler.OnConnectionDropped -= OnConnectionDropped;
        NetHandler.OnConnectionFailed -= OnConnectionFailed;
        NetHandler.OnDisconnected -= OnDisconnected;
        ReceiveSocketData.OnReceivedData -= OnReceiveData;
        NetHandler.Instance.disConnectHttp();
        Instance = null;
    }

    /// <summary>
    /// Receives data from every NetHandler loop; it is dropped outside a room or when shorter than
    /// the 2-byte message type.
    /// </summary>
    private void OnReceiveData(string taskLoopName, byte[] data, long receiveTime)
    {
        if (!MultiplayerHelper.IsInRoom)
        {
            return;
        }

        if (data.Length < 2)
        {
            return;
        }

        // Control channel messages start with a short type in the first two bytes, and that type
        // decides how the rest of the bytes are read.
        if (taskLoopName == "WS_Skidstorm_OutSide")
        {
            short type = BitConverter.ToInt16(data, 0);
            switch (type)
            {
                case GameConfig.WS_GetNetTime:
                    // One-way latency is taken as half the round trip. Example: a request at 10.0
                    // s and a reply at 10.2 s give 0.1 s; a server value of 5000000 ms becomes
                    // 5000 s, plus 0.1 gives 5000.1, and Ping becomes 100.
                    double singlePingTime = (Time.realtimeSinceStartup - serverTimeStart) / 2.0f;
                    long serverTime = BitConverter.ToInt64(data, 2);
                    MultiplayerHelper.ServerTime = (decimal)serverTime / 1000;
                    MultiplayerHelper.ServerTime += (decimal)singlePingTime;
                    MultiplayerHelper.Ping = (int)(singlePingTime * 1000.0);
                    break;

                case GameConfig.WS_GetRoomData:
                case GameConfig.WS_GetPlayerData:
                    // The metadata payload is everything after the 2-byte type, decoded as UTF-8
                    // JSON.
                    string metaString = Encoding.UTF8.GetString(data, 2, data.Length - 2);
                    try
                    {
                        SimpleJson.JsonObject metadata = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(metaString);
                        // Player metadata goes through UpdatePlayer, which creates the player if
                        // unknown; entries carrying the local player's own id are skipped.
                        if (type == GameConfig.WS_GetPlayerData)
                        {
                            int userId = MyExtensions.GetInt(metadata, "id", -1);
                            if (userId != MyPlayer.Me.ID)
                            {
                                UpdatePlayer(userId, metadata);
                            }
                        }
                        else
                        {
                            // only for non-master
                            if (!MyPlayer.Me.IsMaster)
                            {
                                GameRoom.CurrentRoom.SetMetadata(metadata);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex.Message);
                        Debug.LogError("Could not parse player meta: " + metaString);
                    }
                    break;

                // cheetah open status
                // .07 = open / close
                case 7:
                    bool isOpen = (data[2] != 0);
                    break;

                // .08 = player joined room
                // .09 = player disconnected
                // 2bytes: type, 8 bytes: userId
                case GameConfig.WS_PlayerIn:
                case GameConfig.WS_PlayerOut:
                    {
                        // The id arrives as 8 bytes after the type and is narrowed to int to match
                        // player IDs.
                        int userId = (int)BitConverter.ToInt64(data, 2);
                        if (userId != MyPlayer.Me.ID)
                        {
                            if (type == GameConfig.WS_PlayerIn)
                            {
                                UpdatePlayer(userId);
                            }
                            else
                            {
                                MyPlayer player = GameRoom.CurrentRoom.FindPlayer(userId);
                                if (player != null)
                                {
                                    MultiplayerHelper._OnPlayerDisconnected(player);
                                }
                                else
                                {
                                    Debug.LogError("Player dc, not found with id " + userId);
                                }
                            }
                        }
                    }
                    break;

                // .10 = master switch
                // 2bytes: type, byte: userCountLeftInRoom, 8bytes: playerId
                case GameConfig.WS_OnMasterChanged:
                    byte playerCount = data[2];
                    // The master id starts at offset 3, after the type and the one-byte player
                    // count. If that player is not known yet, the id is parked in latestMasterId
                    // for UpdatePlayer.
                    int masterId = (int)BitConverter.ToInt64(data, 3);
                    MyPlayer master = GameRoom.CurrentRoom.FindPlayer(masterId);
                    if (master != null)
                    {
                        if (master != GameRoom.CurrentRoom.MasterClient)
                        {
                            MultiplayerHelper._OnMasterSwitched(master);
                        }
                    }
                    else
                    {
                        CustomConsole.LogError("Master changed but player not found: " + masterId);
                        latestMasterId = masterId;
                    }
                    break;

                case GameConfig.WS_Heart:
                    break;

                default:
                    break;
            }
        }
        else if (taskLoopName == "Skidstorm_Udp" || taskLoopName == "WS_Skidstorm_Game")
        {
            // Game channel: packets of 2 bytes or fewer are ignored, and keep-alive pings are
            // filtered out before deserialization.
            if (data.Length > 2)
            {
                if (!IsPingPacket(data))
                {
                    MyPlayer.Deserialize(data);
                }
            }
        }
        else
        {
            Debug.LogError("taskLoop not valid: " + taskLoopName);
        }
    }

    /// <summary>
    /// A packet is a ping when its length is 4 plus the ping payload and the bytes after the first
    /// four match the payload; the first four bytes are not compared. With pingPacket {1}, any
    /// 5-byte packet ending in 1 matches.
    /// </summary>
    private bool IsPingPacket(byte[] data)
    {
        bool ping = false;

        if (data.Length == (4 + pingPacket.Length))
        {
            ping = true;
            for (int i = 4; i < data.Length; ++i)
            {
                if (data[i] != pingPacket[i - 4])
                {
                    ping = false;
                    break;
                }
            }
        }

        return ping;
    }

    private void Update()
    {
        // NetHandler is pumped every frame, even outside a room, so connection callbacks and
        // received data are dispatched from here.
        NetHandler.Instance.onUpdate();

        if (MultiplayerHelper.IsInRoom)
        {
            HandleSendData();
            HandleServerTime();
            HandlePingPacket();
            HandleMetadataRequest();
        }
    }

    private void HandleServerTime()
    {
        serverTimeSyncTimer += Time.deltaTime;
        if (serverTimeSyncTimer >= ServerTimeSyncRate)
        {
            serverTimeSyncTimer = 0;
            GetServerTime();
        }
    }

    /// <summary>
    /// Requests room data, which RequestRoomData skips for the master, and then requests data for
    /// every non-local player.
    /// </summary>
    private void RequestMetadata()
    {
        RequestRoomData();
        foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
        {
            if (player.IsLocal)
            {
                continue;
            }
            RequestPlayerData(player);
        }
    }

    private void RequestRoomData()
    {
        // The master neither requests room data nor applies incoming room data in OnReceiveData.
        if (MyPlayer.Me.IsMaster)
        {
            return;
        }
        byte[] type = BitConverter.GetBytes(GameConfig.WS_GetRoomData);
        NetHandler.Instance.postWsTask("WS_Skidstorm_OutSide", type, type.Length, isBinary: true);
    }

    private void RequestPlayerData(MyPlayer player)
    {
        // The whole 4-byte id follows the type, as backend user ids do not fit in one byte.
        byte[] userId = BitConverter.GetBytes(player.ID);
        byte[] type = BitConverter.GetBytes(GameConfig.WS_GetPlayerData);
        // Layout: the 2-byte type followed by the id bytes, for example 2 + 4 = 6 bytes.
        byte[] bytes = new byte[type.Length + userId.Length];
        Buffer.BlockCopy(type, 0, bytes, 0, type.Length);
        Buffer.BlockCopy(userId, 0, bytes, type.Length, userId.Length);
        NetHandler.Instance.postWsTask("WS_Skidstorm_OutSide", bytes, bytes.Length, isBinary: true);
    }

    private byte[] GetUdpHeader()
    {
        // roomId is only parsed in JoinRoom for UDP. The ID is widened to long, so 8 + 8 = 16
        // bytes fill udpHeaderBytes exactly. The shared buffer is returned, so callers must use it
        // before the next call.
        byte[] room = BitConverter.GetBytes(roomId);
        byte[] id = BitConverter.GetBytes((long)MyPlayer.Me.ID);

        // copy to prevent "data in packets can be changed"
        Buffer.BlockCopy(room, 0, udpHeaderBytes, 0, room.Length);
        Buffer.BlockCopy(id, 0, udpHeaderBytes, room.Length, id.Length);

        return udpHeaderBytes;
    }

    /// <summary>
    /// Returns the shared buffer holding the header followed by the ping payload. A 16-byte UDP
    /// header gives 17 bytes; the TCP path's 4-byte id gives 5 bytes, which matches the 4 + 1
    /// length IsPingPacket checks.
    /// </summary>
    private byte[] GetPingPacket(byte[] header)
    {
        if (udpPingPacket == null || udpPingPacket.Length != (header.Length + pingPacket.Length))
        {
            udpPingPacket = new byte[header.Length + pingPacket.Length];
        }
        Buffer.BlockCopy(header, 0, udpPingPacket, 0, header.Length);
        Buffer.BlockCopy(pingPacket, 0, udpPingPacket, header.Length, pingPacket.Length);

        return udpPingPacket;
    }

    private void HandleSendData()
    {
        // Nothing is sent until the local car exists, and the send timer does not advance
        // meanwhile.
        if (MyPlayer.Me.Car == null)
        {
            return;
        }

        SendTimer += Time.deltaTime;
        if (SendTimer > SendRate)
        {
            // Subtracting keeps the remainder. With SendRate 0.0667 and a timer of 0.07, 0.0033
            // carries into the next frame. At most one packet is sent per frame.
            SendTimer -= SendRate;

            // UDP state is prefixed with the 16-byte room/player header; TCP state is serialized
            // without it.
            byte[] bytes = GameConnectionType == ConnectionType.UDP ? MyPlayer.Me.Serialize(GetUdpHeader()) : MyPlayer.Me.Serialize();
            SendData(bytes);
        }
    }

    private void HandlePingPacket()
    {
        pingTimer += Time.deltaTime;
        if (pingTimer >= PingInterval)
        {
            pingTimer = 0;
            byte[] packet;

            if (GameConnectionType == ConnectionType.UDP)
            {
                packet = GetPingPacket(GetUdpHeader());
            }
            else
            {
                // On TCP the header is just the player id bytes.
                packet = GetPingPacket(BitConverter.GetBytes(MyPlayer.Me.ID));
            }

            SendData(packet);
        }
    }

    /// <summary>
    /// Every RequestMetadataInterval seconds, re-asks for players whose CarName is still empty, and
    /// for room data until the room reports it is initialised.
    /// </summary>
    private void HandleMetadataRequest()
    {
        metadataTimer += Time.deltaTime;
        if (metadataTimer >= RequestMetadataInterval)
        {
            metadataTimer = 0;

            foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
            {
                if (player.IsMe)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(player.CarName))
                {
                    RequestPlayerData(player);
                }
            }

            if (!GameRoom.CurrentRoom.IsInited())
            {
                RequestRoomData();
            }
        }
    }

    /// <summary>
    /// Routes game traffic by GameConnectionType; control messages are posted straight to
    /// "WS_Skidstorm_OutSide" by their own methods.
    /// </summary>
    public void SendData(byte[] bytes)
    {
        if (GameConnectionType == ConnectionType.TCP)
        {
            NetHandler.Instance.postWsTask("WS_Skidstorm_Game", bytes, bytes.Length, isBinary: true);
        }
        else
        {
            NetHandler.Instance.postUdpTask("Skidstorm_Udp", bytes, bytes.Length);
        }
    }

    /// <summary>
    /// Closes all three channels regardless of connection type.
    /// </summary>
    public void Disconnect()
    {
        NetHandler.Instance.DisconnectWs("WS_Skidstorm_OutSide");
        NetHandler.Instance.DisconnectWs("WS_Skidstorm_Game");
        NetHandler.Instance.disconnectUdp("Skidstorm_Udp");
    }

    public void JoinRoom(string room)
    {
        // Only UDP needs the room id as a number, for the header; a non-numeric id fails the join
        // before any request is made.
        if (GameConnectionType == ConnectionType.UDP)
        {
            try
            {
                roomId = long.Parse(room);
            }
            catch (Exception ex)
            {
                Debug.LogError("Cannot convert '" + room + "' to long!: " + ex.Message);
                MultiplayerHelper._OnJoinRoomFailed();
                return;
            }
        }

        // Player IDs of 1 or lower are rejected before any network call.
        if (MyPlayer.Me.ID <= 1)
        {
            Debug.LogError("Player ID not valid");
            Debug.LogError("Cannot join room with player id " + MyPlayer.Me.ID);
            MultiplayerHelper._OnJoinRoomFailed();
            return;
        }

        startTime = Time.realtimeSinceStartup;
        JoinRoomHttp(room, ((bool success) =>
        {
            // Control socket URL: region socket base, then room, player id and "/control".
            string socketUrlOutside = GameConfig.GetSocketUrl(MultiplayerHelper.CurrentRegion) + "/" + room + "/" + MyPlayer.Me.ID + "/control";

            if (success)
            {
                CustomConsole.Log("ConnectOutside: " + socketUrlOutside);

                NetHandler.Instance.ConnectWs(socketUrlOutside, "WS_Skidstorm_OutSide");
                
                startTime = Time.realtimeSinceStartup;
            }
            else
            {
                Debug.LogError("Join room failed");
                MultiplayerHelper._OnJoinRoomFailed();
            }
        }));
    }

    /// <summary>
    /// Success means the JSON "code" is 0. A missing code reads as -1, and a parse failure yields
    /// an empty object, so both count as failure.
    /// </summary>
    private bool HandleResponse(ALRALOR.HttpResponse response, out SimpleJson.JsonObject jsonResponse)
    {
        jsonResponse = ParseJsonResponse(response);
        return (MyExtensions.GetInt(jsonResponse, "code", -1) == 0);
    }

    private bool HandleResponse(ALRALOR.HttpResponse response)
    {
        SimpleJson.JsonObject jsonResponse = ParseJsonResponse(response);
        bool success = (MyExtensions.GetInt(jsonResponse, "code", -1) == 0);
        if (!success)
        {
            Debug.LogError(jsonResponse.ToString());
        }
        return success;
    }

    /// <summary>
    /// Returns an empty object instead of null on failure, so callers can still call GetInt and
    /// ToString on the result.
    /// </summary>
    private SimpleJson.JsonObject ParseJsonResponse(ALRALOR.HttpResponse response)
    {
        try
        {
            string responseText = Encoding.UTF8.GetString(response.aContent, 0, response.nContentLen);
            SimpleJson.JsonObject jsonResponse = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(responseText);
            return jsonResponse;
        }
        catch (Exception ex)
        {
            Debug.LogError("Could not parse room json");
            Debug.LogError(ex.Message);
        }

        return new SimpleJson.JsonObject();
    }

    private void JoinRoomHttp(string room, Action<bool> callback)
    {
        Debug.Log("Cheetah join room: " + room);
        int key = GameConfig.HTTP_JoinOrCreateRoom;
        string password = string.Empty;
        // The request always asks for up to 8 players and 3 turns, with an empty password.
        int maxPlayers = 8;

        string url = GameConfig.GetHttpUrl(MultiplayerHelper.CurrentRegion) + "?userId=" + MyPlayer.Me.ID
            + "&key=" + key
            + "&roomId=" + room
            + "&roomName=" + room
            + "&password=" + password
            + "&maxPlayer=" + maxPlayers
            + "&turns=3&version=" + Backend.Instance.MultiplayerVersion;

        Debug.Log("url=" + url);

        NetHandler.Instance.postImmediateHttpTask("Http_Skidstorm", ALRALOR.EHttpType.HTTP_POST, url, string.Empty, ((ALRALOR.HttpResponse response) =>
        {
            // Stores the parsed body in the roomResponse field, which OnConnected and UpdatePlayer
            // read later.
            bool success = HandleResponse(response, out roomResponse);
            if (!success)
            {
                Debug.LogError(roomResponse.ToString());
            }
            else
            {
                Debug.Log("Joined room, master client: " + MyExtensions.GetInt(roomResponse, "masterId", -1));
            }
            callback(success);
        }));
    }

    public void GetRoomList()
    {
        int key = GameConfig.HTTP_GetRoonList;

        string url = GameConfig.GetHttpUrl(MultiplayerHelper.CurrentRegion) + "?userId=" + MyPlayer.Me.ID
            + "&key=" + key
            + "&version=" + Backend.Instance.MultiplayerVersion;

        Debug.Log(url);

        NetHandler.Instance.postImmediateHttpTask("Http_Skidstorm", ALRALOR.EHttpType.HTTP_POST, url, string.Empty, ((ALRALOR.HttpResponse response) =>
        {
            // The list is cleared first, so a failed response leaves it empty while
            // _OnRoomsUpdated still fires.
            MultiplayerHelper.Rooms.Clear();
            SimpleJson.JsonObject roomResponse;
            bool success = HandleResponse(response, out roomResponse);
            if (success)
            {
                // Every top-level entry except "code" and "data" is treated as a room. Its value
                // is re-serialized with ToString and parsed again. Rooms without "isVisible" count
                // as visible, entries without an "id" are skipped, and an entry that fails to
                // parse only drops that entry.
                foreach (KeyValuePair<string, object> item in roomResponse)
                {
                    if (item.Key == "code" || item.Key == "data")
                    {
                        continue;
                    }

                    try
                    {
                        SimpleJson.JsonObject metadata = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(item.Value.ToString());
                        if (MyExtensions.GetBool(metadata, "isVisible", true))
                        {
                            string roomId = MyExtensions.GetString(metadata, "id", string.Empty);
                            if (!string.IsNullOrEmpty(roomId))
                            {
                                GameRoom room = new GameRoom(roomId);
                                room.SetMetadata(metadata);
                                MultiplayerHelper.Rooms.Add(room);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Debug.LogError("Could not parse room metadata: " + item.Value.ToString());
                    }
                }
            }

            MultiplayerHelper._OnRoomsUpdated(MultiplayerHelper.CurrentRegion);
        }));
    }

    /// <summary>
    /// Stamps the room's id, player count and max players before serializing; the packet is the
    /// 2-byte type followed by the UTF-8 JSON.
    /// </summary>
    private void UpdateRoomMetadata()
    {
        GameRoom.CurrentRoom.Metadata["id"] = GameRoom.CurrentRoom.ID;
        GameRoom.CurrentRoom.PlayerCount = GameRoom.CurrentRoom.Players.Count;
        GameRoom.CurrentRoom.MaxPlayers = SettingsManager.GetInt("customRaceMaxPlayers");
        string json = GameRoom.CurrentRoom.Metadata.ToString();

        short type = GameConfig.WS_WriteRoomData;
        byte[] typeBytes = BitConverter.GetBytes(type);
        byte[] metaBytes = Encoding.UTF8.GetBytes(json);
        byte[] bytes = new byte[typeBytes.Length + metaBytes.Length];

        Buffer.BlockCopy(typeBytes, 0, bytes, 0, typeBytes.Length);
        Buffer.BlockCopy(metaBytes, 0, bytes, typeBytes.Length, metaBytes.Length);

        NetHandler.Instance.postWsTask("WS_Skidstorm_OutSide", bytes, bytes.Length, isBinary: true);
    }

    private void UpdatePlayerMetadata()
    {
        // The id goes into the metadata because receivers look up "id" to find which player the
        // data belongs to.
        MyPlayer.Me.Metadata["id"] = MyPlayer.Me.ID;
        string json = MyPlayer.Me.Metadata.ToString();

        short type = GameConfig.WS_WritePlayerData;
        byte[] typeBytes = BitConverter.GetBytes(type);
        byte[] metaBytes = Encoding.UTF8.GetBytes(json);
        byte[] bytes = new byte[typeBytes.Length + metaBytes.Length];

        Buffer.BlockCopy(typeBytes, 0, bytes, 0, typeBytes.Length);
        Buffer.BlockCopy(metaBytes, 0, bytes, typeBytes.Length, metaBytes.Length);

        NetHandler.Instance.postWsTask("WS_Skidstorm_OutSide", bytes, bytes.Length, isBinary: true);
    }

    private void OnApplicationPause(bool isPause)
    {
        Debug.Log("app pause: netcode");
    }

    private void OnApplicationQuit()
    {
        NetHandler.Instance.onAppQuit();
    }

    /// <summary>
    /// When the control socket connects, it opens the game channel, then requests server time and
    /// room data and pushes local metadata. When the game channel connects, it registers the
    /// players from the join response and signals that the room was joined.
    /// </summary>
    private void OnConnected(string taskLoopName, float connectionTime)
    {
        if (taskLoopName == "WS_Skidstorm_OutSide")
        {
            if (GameConnectionType == ConnectionType.TCP)
            {
                string socketUrlGame = GameConfig.GetSocketUrl(MultiplayerHelper.CurrentRegion) + "/" + GameRoom.CurrentRoom.ID + "/" + MyPlayer.Me.ID;
                NetHandler.Instance.ConnectWs(socketUrlGame, "WS_Skidstorm_Game");
                CustomConsole.Log("Cheetah connect game (tcp): " + socketUrlGame);
                startTime = Time.realtimeSinceStartup;
            }
            else
            {
                ConnectUDP();
            }

            GetServerTime();
            RequestRoomData();
            MyPlayer.Me.UpdateMetadata();
        }
        else if (taskLoopName == "Skidstorm_Udp" || taskLoopName == "WS_Skidstorm_Game")
        {
            CustomConsole.Log("Cheetah connected game");
            foreach (string playerIdString in MyExtensions.GetStringArray(roomResponse, "players"))
            {
                int playerId = int.Parse(playerIdString);
                UpdatePlayer(playerId);
            }
            MultiplayerHelper._OnJoinedRoom();
        }
    }

    /// <summary>
    /// Finds or creates the player, applies any master assignment and metadata, and raises
    /// connection events. The local player object is reused when its own id arrives.
    /// </summary>
    private MyPlayer UpdatePlayer(int id, SimpleJson.JsonObject metadata = null)
    {
        MyPlayer player = GameRoom.CurrentRoom.FindPlayer(id);
        bool isNewPlayer = false;
        bool masterSwitched = false;

        if (player == null)
        {
            if (id == MyPlayer.Me.ID)
            {
                player = MyPlayer.Me;
            }
            else
            {
                player = new MyPlayer(MyPlayer.Type.ONLINE_PLAYER);
                player.ID = id;
            }
            isNewPlayer = true;
        }

        // A player becomes master if it matches the join response's masterId or a pending
        // latestMasterId. masterId is then cleared to -1 so no later player matches. Example: a
        // master change to 42 arriving before 42 is known sets latestMasterId 42; when 42 appears,
        // it becomes MasterClient and _OnMasterSwitched fires after _OnPlayerConnected.
        if (id == MyExtensions.GetInt(roomResponse, "masterId", 0) || id == latestMasterId)
        {
            GameRoom.CurrentRoom.MasterClient = player;
            if (latestMasterId > 0)
            {
                masterSwitched = true;
                latestMasterId = -1;
            }
            roomResponse["masterId"] = -1;
        }

        if (metadata != null)
        {
            player.SetMetadata(metadata);
        }

        // A new remote player gets a metadata request; the local player requests room data unless
        // it is master.
        if (isNewPlayer)
        {
            MultiplayerHelper._OnPlayerConnected(player);

            if (!player.IsMe)
            {
                RequestPlayerData(player);
            }
            else if (!player.IsMaster)
            {
                RequestRoomData();
            }
        }

        if (masterSwitched)
        {
            MultiplayerHelper._OnMasterSwitched(player);
        }

        return player;
    }

    private void OnDisconnected(string taskLoopName)
    {
        // Each end-of-connection path raises its events and then closes all channels through
        // Disconnect.
        MultiplayerHelper._OnDisconnected();
        Disconnect();
    }

    private void OnConnectionFailed(string connection, float connectionTime)
    {
        MultiplayerHelper._OnJoinRoomFailed();
        Disconnect();
    }

    private void OnConnectionDropped(string connection, string reason) {
        MultiplayerHelper._OnConnectionDropped();
        MultiplayerHelper._OnDisconnected();
        Disconnect();
    }

    private void GetServerTime()
    {
        // The send time is recorded so the WS_GetNetTime reply handler can compute the half round
        // trip.
        serverTimeStart = Time.realtimeSinceStartup;
        short type = GameConfig.WS_GetNetTime;
        byte[] bytes = BitConverter.GetBytes(type);
        NetHandler.Instance.postWsTask("WS_Skidstorm_OutSide", bytes, bytes.Length, isBinary: true);
    }

    private void ConnectUDP()
    {
        CustomConsole.Log("Cheetah connect udp, fetch server");
        string room = GameRoom.CurrentRoom.ID;
        int key = GameConfig.HTTP_GetUDPUrl;

        string url = GameConfig.GetHttpUrl(MultiplayerHelper.CurrentRegion) + "?key=" + key + "&roomId=" + room + "&version=" + Backend.Instance.MultiplayerVersion;
        Debug.Log(url);

        NetHandler.Instance.postImmediateHttpTask("Http_Skidstorm", ALRALOR.EHttpType.HTTP_POST, url, string.Empty, ((ALRALOR.HttpResponse resp) =>
        {
            try
            {
                string response = Encoding.UTF8.GetString(resp.aContent, 0, resp.nContentLen);
                SimpleJson.JsonObject json = SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(response);
                if (MyExtensions.GetInt(json, "code", -1) == 0)
                {
                    string ip = MyExtensions.GetString(json, "ip", string.Empty);
                    // The socket is opened only when "ip" splits on ':' into exactly two parts,
                    // used as host and port.
                    string[] split = ip.Split(':');
                    if (split.Length == 2)
                    {
                        CustomConsole.Log("Cheetah connect udp " + ip);
                        NetHandler.Instance.connectUdp(split[0], int.Parse(split[1]), "Skidstorm_Udp");
                        startTime = Time.realtimeSinceStartup;
                    }
                }
                else
                {
                    Debug.LogError("udp server fetch failed");
                    MultiplayerHelper._OnJoinRoomFailed();
                }
            }
            catch(Exception ex)
            {
                Debug.LogError("ConnectUdp error: " + ex.Message);
                MultiplayerHelper._OnJoinRoomFailed();
            }
        }));
    }
}
