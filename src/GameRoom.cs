/*
 * Represents a multiplayer room whose shared settings live in the inherited metadata store, read
 * through typed properties with defaults and written through SetMetadataItem. CanEditMetadata
 * grants edit rights only when the local player is master. The room also keeps the connected and
 * disconnected player lists and offers lookups, readiness checks and finish checks over them.
 * Spawn order, kicked player IDs and race results are stored as metadata too. Changes are
 * announced through a static event and sent out with MultiplayerHelper.UpdateRoomMetadata.
 */
using System;
using SimpleJson;
using System.Collections.Generic;
using UnityEngine;

public class GameRoom : MultiplayerMetadata
{
    /// <summary>
    /// The room the local client is in; MyPlayer treats null here as being outside a room, where
    /// every player counts as master.
    /// </summary>
    public static GameRoom CurrentRoom;

    public static new event Action<GameRoom, string> OnMetadataChanged;

    public MyPlayer MasterClient;

    public List<MyPlayer> Players = new List<MyPlayer>();
    /// <summary>
    /// Players who left still count toward TotalPlayerCount and can be found by device ID, but not
    /// by numeric ID.
    /// </summary>
    public List<MyPlayer> DisconnectedPlayers = new List<MyPlayer>();

    public GameRoom(string id)
    {
        ID = id;
    }

    protected override bool CanEditMetadata()
    {
        return MyPlayer.Me.IsMaster;
    }

    protected override void MetadataChanged(string key)
    {
        if (OnMetadataChanged != null) OnMetadataChanged(this, key);
    }

    public string ID { get; private set; }
    public string Password { get { return Metadata.GetString("password", string.Empty); } set { SetMetadataItem("password", value); } }
    public int PlayerCount { get { return Metadata.GetInt("playerCount"); } set { SetMetadataItem("playerCount", value); } }

    public int TotalPlayerCount
    {
        get
        {
            return Players.Count + DisconnectedPlayers.Count;
        }
    }

    public int MaxPlayers { get { return Metadata.GetInt("maxPlayers"); } set { SetMetadataItem("maxPlayers", value); } }

    public bool IsOpen { get { return Metadata.GetBool("isOpen", true); } set { SetMetadataItem("isOpen", value); } }
    public bool IsVisible { get { return Metadata.GetBool("isVisible", false); } set { SetMetadataItem("isVisible", value); } }
    public string FriendlyName { get { return Metadata.GetString("roomName", "Room"); } set { SetMetadataItem("roomName", value); } }

    /// <summary>
    /// True only when the key exists and holds a non-null value, since the Results setter stores
    /// null when cleared.
    /// </summary>
    public bool HasResults { get { return Metadata.ContainsKey("results") && Metadata["results"] != null; } }
    public JsonObject Results 
    { 
        get 
        {
            JsonObject results = null;
            // Results are kept as a JSON string; a parse failure is logged and the getter returns
            // null instead of throwing.
            try
            {
                results = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(Metadata.GetString("results"));
            }
            catch (Exception)
            {
                Debug.LogError("Results json parse error");
            }
            return results;
        } 
        set 
        {
            SetMetadataItem("results", value != null ? value.ToString() : null);
        } 
    }



    /// <summary>
    /// Searches connected players first, then disconnected ones, and returns the first device match
    /// or null.
    /// </summary>
    public MyPlayer FindPlayer(string device)
    {
        foreach (var player in Players)
        {
            if (player.DeviceID == device) return player;
        }
        foreach (var player in DisconnectedPlayers)
        {
            if (player.DeviceID == device) return player;
        }
        return null;
    }

	/// <summary>
	/// Only connected players are searched, so a disconnected player's ID yields null;
	/// MyPlayer.Deserialize relies on this lookup for incoming records.
	/// </summary>
	public MyPlayer FindPlayer(int ID)
	{
		foreach (var player in Players)
		{
			if (player.ID == ID) return player;
		}
		return null;
	}

    public bool IsAllReady
    {
        get
        {
            // An empty player list counts as all ready, unlike IsAllReadyForCustomRace, which
            // returns false when there are no players.
            foreach (var player in Players)
            {
                if (!player.IsReadyToRace)
                {
                    return false;
                } 
            }
            return true;
        }
    }

    public bool IsAllReadyForCustomRace
    {
        get
        {
            if (Players.Count == 0) return false;
            foreach (var player in Players)
            {
                if (!player.IsReadyForCustomRace)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public bool AnyPlayerFinished
    {
        get
        {
            // Checks the players of GameRoom.CurrentRoom; with no players the result is false.
            foreach (MyPlayer player in CurrentRoom.Players)
            {
                if (player.IsFinished)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public bool IsAllFinished()
    {
        // With no players in GameRoom.CurrentRoom this returns true.
        foreach (MyPlayer player in CurrentRoom.Players)
        {
            if (!player.IsFinished)
            {
                return false;
            }
        }
        return true;
    }

    public int[] SpawnOrder { get { return Metadata.GetIntArray("spawnOrder"); } }

    public void InitRoom()
    {
        Debug.Log("Init Room");
        // Builds a shuffled permutation of the indices 0 to 7 and publishes it as spawnOrder,
        // which IsInited then finds.
        List<int> spawnOrder = new List<int>();
        for (int i = 0; i < 8; i++)
        {
            spawnOrder.Add(i);
        }
        spawnOrder.Shuffle();
        SetMetadataItem("spawnOrder", spawnOrder.ToArray());
    }

    public void KickPlayer(MyPlayer player)
    {
        if (MyPlayer.Me.IsMaster)
        {
            // Reads the existing array first so earlier kicks are kept; only the master writes the
            // list.
            List<int> list = new List<int>(Metadata.GetIntArray("kickPlayers"));
            list.Add(player.ID);
            SetMetadataItem("kickPlayers", list.ToArray());
        }
    }

    public bool IsPlayerKicked(MyPlayer player)
    {
        // A room that never kicked anyone has no kickPlayers key, so the answer is false.
        if (!Metadata.ContainsKey("kickPlayers"))
        {
            return false;
        }
        else
        {
            var array = Metadata.GetIntArray("kickPlayers");
            return (array != null && array.Contains(player.ID));
        }
    }

    #region bot metadata

    /// <summary>
    /// Returns connected ONLINE_BOT players; MyPlayer.UpdateMasterBotMetadata serializes this list.
    /// </summary>
    public List<MyPlayer> GetMultiplayerBots()
    {
        List<MyPlayer> bots = new List<MyPlayer>();
        foreach (MyPlayer player in Players)
        {
            if (player.IsMultiplayerBot)
            {
                bots.Add(player);
            }
        }
        return bots;
    }

    #endregion

    public bool IsInited()
    {
        // Counts as initialised once a non-empty spawnOrder exists, as written by InitRoom.
        return Metadata.ContainsKey("spawnOrder") && SpawnOrder.Length > 0;
    }

    protected override void UploadMetadata()
    {
        MultiplayerHelper.UpdateRoomMetadata();
    }
}
