/*
 * Represents one race participant, which can be the local user, a local bot, or a remote player or
 * bot, with profile and race state kept in inherited metadata under string keys. The lazily
 * created Me instance is the local player, and IsLocal decides whose metadata this client may
 * edit, so the master also owns online bots. The master mirrors each online bot's metadata into
 * its own botMetadata array, and other clients unpack that array onto their bot copies. Car state
 * travels separately as 29-byte binary records holding ID, car data and timestamp. Serialize
 * builds these records, and the static Deserialize splits a packet and hands each record to the
 * matching player.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;
using System;

public class MyPlayer : MultiplayerMetadata, IComparable<MyPlayer>
{
	public enum Type { PLAYER, BOT, ONLINE_PLAYER, ONLINE_BOT }

    /// <summary>
    /// Defaults to 1; for Me the ID getter treats 1 or less as unset and reloads it from the
    /// profile.
    /// </summary>
    private int _ID = 1;
    private static MyPlayer _me;
    public static new event Action<MyPlayer, string> OnMetadataChanged;

    /// <summary>
    /// Set locally by the TotalTime setter, and from the time key when remote metadata arrives.
    /// </summary>
    public bool IsFinished;

    public bool IsConnected = true;

    public ArcadeCarController Car;

    /// <summary>
    /// Each binary record is 4 + 8 + 17 = 29 bytes: a 4-byte player ID, 17 bytes of car data, then
    /// an 8-byte timestamp.
    /// </summary>
    static int headerByteCount = 4; //id
    static int timestampByteCount = 8;
    static int carBytesCount = 17;
    static int receiveByteCount { get { return headerByteCount + timestampByteCount + carBytesCount; } }
    /// <summary>
    /// Other players whose records Serialize appends after this player's own record.
    /// </summary>
    public List<MyPlayer> IncludePlayersInData = new List<MyPlayer>(3);
    /// <summary>
    /// Reused output buffer, reallocated only when the required size changes, so callers get the
    /// same array back between calls.
    /// </summary>
    byte[] serializeData;

    public MyPlayer(Type playerType)
    {
        PlayerType = playerType;
    }

    protected override bool CanEditMetadata()
    {
        return IsLocal; 
    }

    protected override void MetadataChanged(string key)
    {
        // For remote players: when this client is master and a bot changed, the master's
        // botMetadata array is rebuilt; when the master's botMetadata key changed, local bot
        // copies are refreshed from it.
        if (!IsMe)
        {
            if (Me.IsMaster && IsMultiplayerBot)
            {
                UpdateMasterBotMetadata();
            }
            else if (IsMaster && key == "botMetadata")
            {
                UpdateSlaveBotMetadata();
            }
        }

        // Keeps IsFinished in step with remote time updates before the event is raised; a time of
        // zero or less means unfinished.
        if (key == "time")
        {
            IsFinished = Metadata.GetFloat(key, -1) > 0;
        }

        if (OnMetadataChanged != null) OnMetadataChanged(this, key);
    }

    /// <summary>
    /// Each array entry is a JSON object whose device field names the bot, for example bot7 for a
    /// bot created with ID 7; entries with no matching player are logged and skipped.
    /// </summary>
    public static void UpdateSlaveBotMetadata()
    {
        if (GameRoom.CurrentRoom == null || GameRoom.CurrentRoom.MasterClient == null) return;
        var metadata = GameRoom.CurrentRoom.MasterClient.Metadata;
        if (metadata.ContainsKey("botMetadata"))
        {
            string[] botsMetadata = metadata.GetStringArray("botMetadata");
            foreach (string botMetadata in botsMetadata)
            {
                JsonObject data = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(botMetadata);
                string device = data.GetString("device");
                MyPlayer bot = GameRoom.CurrentRoom.FindPlayer(device);
                if (bot != null)
                {
                    bot.SetMetadata(data);
                }
				else
				{
					CustomConsole.LogError("Bot not found for metadata: " + botMetadata);
				}
            }
        }
    }

    /// <summary>
    /// The master stamps each bot's ID into its metadata and publishes all of them as Me's
    /// botMetadata; a non-master drops any copy of that key and sets HasChanged.
    /// </summary>
    public static void UpdateMasterBotMetadata()
    {
        if (GameRoom.CurrentRoom == null) return;
        if (Me.IsMaster)
        {
            List<string> botsMetadata = new List<string>();
            foreach (MyPlayer bot in GameRoom.CurrentRoom.GetMultiplayerBots())
            {
                bot.Metadata["id"] = bot.ID;
                botsMetadata.Add(bot.Metadata.ToString());
            }
            Me.SetMetadataItem("botMetadata", botsMetadata.ToArray());
        }
        else
        {
            Me.Metadata.Remove("botMetadata");
            Me.HasChanged = true;
        }
    }

    public static void UpdateBotMetadata()
    {
        UpdateMasterBotMetadata();
        if (!Me.IsMaster)
        {
            UpdateSlaveBotMetadata();
        }
    }

    /// <summary>
    /// Finished players sort first because a time of zero or less becomes infinity; equal times put
    /// the higher Rank first, then the lower ID. Example: a player at 52.1 s sorts before one at
    /// -1, and two unfinished players of rank 10 and 5 sort rank 10 first.
    /// </summary>
    public int CompareTo(MyPlayer other)
    {
        float time = TotalTime > 0 ? TotalTime : Mathf.Infinity;
        float timeO = other.TotalTime > 0 ? other.TotalTime : Mathf.Infinity;
        if (time > timeO)
        {
            return 1;
        }
        else if (timeO > time)
        {
            return -1;
        }
        else
        {
            if (Rank < other.Rank)
            {
                return 1;
            }
            else if (Rank > other.Rank)
            {
                return -1;
            }
            else
            {
                return ID.CompareTo(other.ID);
            }
        }
    }

    public override string ToString()
    {
        return "Player #" + ID + ": " + Username + " (" + DeviceID + ") IsMaster: " + IsMaster;
    }

    public string ToStringFull()
    {
        return ToString() + ", Rank: " + Rank + ", Car: " + CarName + ", Skin: " + CarSkin;
    }


    /// <summary>
    /// Created on first access and filled by SetBasicMetadata, so that access needs the profile and
    /// CarManager to be available.
    /// </summary>
    public static MyPlayer Me { get { if (_me == null) { _me = new MyPlayer(Type.PLAYER); _me.SetBasicMetadata(); } return _me; } private set { _me = value; } }
    public bool IsMe { get { return this == Me; } }
    public Type PlayerType { get; private set; }
    /// <summary>
    /// Outside a room every player counts as master, which also lets Me edit its metadata there.
    /// </summary>
    public bool IsMaster { get { return GameRoom.CurrentRoom == null || this == GameRoom.CurrentRoom.MasterClient; } }

    public int ID
    {
        get
        {
            if (IsMe)
            {
                // Test devices re-read the profile ID on every access rather than keeping a cached
                // value.
                if (_ID <= 1 || Backend.Instance.deviceType == Backend.DeviceType.TEST_DEVICE)
                {
                    _ID = Profile.GetProfile().root.GetInt("id", 1);
                }
            }
            return _ID;
        }
        set { _ID = value; }
    }

    public bool IsLocal
    {
        get
        {
            // Local means editable on this client: the user, offline bots, and online bots when
            // this client is master.
            return IsMe || PlayerType == Type.BOT || (Me.IsMaster && PlayerType == Type.ONLINE_BOT);
        }
    }


    /// <summary>
    /// For Me the device falls back to the backend's device ID until one is set.
    /// </summary>
    public string DeviceID { get { return Metadata.GetString("device", IsMe ? Backend.Instance.myDevice : string.Empty); } set { SetMetadataItem("device", value); } }
    /// <summary>
    /// Unset time reads as -1; setting a positive time also marks the player finished.
    /// </summary>
    public float TotalTime { get { return Metadata.GetFloat("time", -1); } set { SetMetadataItem("time", value); IsFinished = value > 0; } }
    public int Rank { get { return Metadata.GetInt("rank", 0); } set { SetMetadataItem("rank", value); } }
    public int DeltaRank { get { return Metadata.GetInt("deltaRank", 0); } set { SetMetadataItem("deltaRank", value); } }
    public string Username { get { return Metadata.GetString("username", "Player"); } set { SetMetadataItem("username", value); } }
    public string CarName { get { return Metadata.GetString("car", IsMe ? CarManager.Instance.GetSelectedCar().prefabName : string.Empty); } set { SetMetadataItem("car", value); } }
    public string CarSkin { get { return Metadata.GetString("skin", string.Empty); } set { SetMetadataItem("skin", value); } }
    public string Facebook { get { return Metadata.GetString("facebook", string.Empty); } set { SetMetadataItem("facebook", value); } }
    public string Social { get { return Metadata.GetString("social", string.Empty); } set { SetMetadataItem("social", value); } }
    public bool IsReadyForCustomRace { get { return Metadata.GetBool("isReadyCustomRace", false); } set { SetMetadataItem("isReadyCustomRace", value); } }
    public bool IsReadyToRace { get { return Metadata.GetBool("isReady", false); } set { SetMetadataItem("isReady", value); } }

    public int Placement
    {
        get
        {
            // Unfinished players get Results.Count - 1 instead of a computed placement.
            if (TotalTime > 0)
            {
                return ResultsHelper.Instance.GetPlacement(this);
            }
            else
            {
                return ResultsHelper.Instance.Results.Count - 1;
            }
        }
    }

    public int LeagueNumber
    {
        get
        {
            return LeagueManager.Instance.GetLeague(Rank).leagueNumber;
        }
    }

    public CarProperties.Values Upgrades
    {
        get
        {
            // Stored as Base64 text of the serialized CarProperties.Values.
            return CarProperties.Values.DeSerialize(Convert.FromBase64String(Metadata.GetString("upgrades", string.Empty)));
        }
        set
        {
            SetMetadataItem("upgrades", Convert.ToBase64String(CarProperties.Values.Serialize(value)));

        }
    }

    #region bot metadata

    public bool IsMultiplayerBot
    {
        get
        {
            return PlayerType == Type.ONLINE_BOT;
        }
    }

    #endregion

    public void SetBasicMetadata()
    {
        Debug.Log("Set basic metadata");
        string selectedCarPrefab = CarManager.Instance.GetSelectedCar().prefabName;
        // The username is combined with the profile's clan tag by Utils.UsernameWithClanTag.
        Username = Utils.UsernameWithClanTag(Profile.GetProfile().GetUsername(), Profile.GetProfile().root.GetString("clanTag"));
        Upgrades = CarManager.Instance.GetUpgrades(selectedCarPrefab);
        CarName = selectedCarPrefab;
        CarSkin = CarManager.Instance.FindCar(CarName).GetSelectedSkin().uniqueID;
        Rank = Profile.GetProfile().root.GetInt("rank");
        Facebook = Profile.GetProfile().profile.GetString("facebook");
        Social = Profile.GetProfile().profile.GetString("social");
        DeviceID = Backend.Instance.myDevice;
        HasChanged = true;
    }

    /// <summary>
    /// Resets only the per-race fields; identity, car and rank stay as they are.
    /// </summary>
    public void ClearMetadata()
    {
        TotalTime = -1;
        IsReadyForCustomRace = false;
        IsReadyToRace = false;
        DeltaRank = 0;
    }

    protected override void UploadMetadata()
    {
        MultiplayerHelper.UpdatePlayerMetadata();
    }

    public byte[] Serialize()
    {
        return Serialize(BitConverter.GetBytes(ID));
    }

    public byte[] Serialize(byte[] headerBytes)
    {
        // One record, plus any header bytes beyond 4, plus one record per included player; with a
        // 4-byte header and two included players this is 29 + 0 + 58 = 87 bytes.
        int serializeDataSize = receiveByteCount + (headerBytes.Length - headerByteCount) + receiveByteCount * IncludePlayersInData.Count ;
        // Without a car, 17 zero bytes are sent in place of car data.
        byte[] carBytes = Car != null ? Car.multiplayerCar.GetWriteData() : new byte[carBytesCount];
        if (serializeData == null || serializeData.Length != serializeDataSize)
        {
            serializeData = new byte[serializeDataSize];
        }

        //id
        System.Buffer.BlockCopy(headerBytes, 0, serializeData, 0, headerBytes.Length);

        //car data
        System.Buffer.BlockCopy(carBytes, 0, serializeData, headerBytes.Length, carBytes.Length);

        //send timestamp
        System.Buffer.BlockCopy(BitConverter.GetBytes((double)MultiplayerHelper.ServerTime), 0, serializeData, headerBytes.Length + carBytes.Length, timestampByteCount);

        //include data
        for (int i = 0; i < IncludePlayersInData.Count; i++)
        {
            // Included records are packed from the end backwards: with two players, player 0 fills
            // bytes 58 to 86 and player 1 fills bytes 29 to 57.
            byte[] playerData = IncludePlayersInData[i].Serialize();
            System.Buffer.BlockCopy(playerData, 0, serializeData, serializeData.Length - (i + 1) * playerData.Length, playerData.Length);
        }

        return serializeData; 

    }

    /// <summary>
    /// Reads the record at offset: car data starts 4 bytes in and the timestamp 21 bytes in,
    /// matching the layout Serialize writes.
    /// </summary>
    public void DeSerialize(byte[] bytes, int offset = 0)
    {
        if (Car != null)
        {
            double timestamp = BitConverter.ToDouble(bytes, offset + carBytesCount + headerByteCount);
            Car.multiplayerCar.DeserializeData(bytes, timestamp, offset + headerByteCount);
        }
    }

    public static void Deserialize(byte[] bytes)
    {
        if (!MultiplayerHelper.IsInRoom)
        {
            Debug.LogError("Trying to deserialize but not in room! Total bytes: " + bytes.Length);
            return;
        }

        if (bytes.Length >= receiveByteCount)
        {
            // Walks whole 29-byte records; an 87-byte packet yields records at 0, 29 and 58, and
            // trailing bytes shorter than a record are ignored.
            for (int i = 0; i + receiveByteCount <= bytes.Length; i += receiveByteCount)
            {
                //get id
                int id = BitConverter.ToInt32(bytes, i);
                // The local player's own record is skipped.
                if (id != Me.ID)
                {
                    MyPlayer bot = GameRoom.CurrentRoom.FindPlayer(id);
                    if (bot != null)
                    {
                        // The master ignores incoming records for online bots, which IsLocal
                        // treats as local on the master.
                        if (!Me.IsMaster || (!bot.IsMultiplayerBot))
                        {
                            bot.DeSerialize(bytes, i);
                        }
                    }
                    else
                    {
                        Debug.LogError("Cannot deserialize. Player not found: " + id);
                    }
                }
            }
        }
        else
        {
            Debug.LogError("Cannot deserialize " + bytes.Length + " bytes");
        }


    }

    public static MyPlayer CreateMultiplayerBot(int id, string name, int rank, StoredCar car, float difficulty)
    {
        // The skin follows the ID: ID 7 with 3 skins picks index 1, and Abs keeps negative IDs in
        // range.
        int skinIndex = Mathf.Abs(id % car.Skins.Count);
 
        MyPlayer bot = new MyPlayer(Type.ONLINE_BOT);
        bot.ID = id;
        // This device ID is the key UpdateSlaveBotMetadata uses to find the bot.
        bot.DeviceID = "bot" + id;
        bot.Rank = rank;
        bot.Username = name;
        bot.CarName = car.prefabName;
        bot.CarSkin = car.Skins[skinIndex].uniqueID;
        bot.Upgrades = CarManager.Instance.GetUpgrades(car, difficulty);

        bot.SetMetadataItem("difficulty", difficulty);
        // Bots start ready, so they never hold back IsAllReadyForCustomRace.
        bot.IsReadyForCustomRace = true;

        return bot;
    }

    /// <summary>
    /// Uses rank 0, a random car and difficulty 1.
    /// </summary>
    public static MyPlayer CreateMultiplayerBot(int id, string name)
    {
        return CreateMultiplayerBot(id, name, 0, CarManager.Instance.GetRandomCar(), 1f);
    }
}
