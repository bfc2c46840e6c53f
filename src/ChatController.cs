using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using System;

public class ChatController : MonoBehaviour
{
    static ChatController _instance;

    public static ChatController Instance
    {
        get
        {
            if (_instance == null)
                _instance = FindObjectOfType<ChatController>();

            return _instance;
        }
        private set
        {
            _instance = value;
        }
    }

    // Use this for initialization
    void Awake()
    {
        Instance = this;
    }

    public void Init(string userID)
    {
        SimpleJson.JsonObject userData = new SimpleJson.JsonObject();
        userData["username"] = userID;
        userData["device"] = Backend.Instance.myDevice;

        ChatClient.Instance.userData = userData;
    }

    List<string> channels = new List<string>();
    List<string> connectingRooms = new List<string>();

    public bool IsConnectingToChannel(string channel)
    {
        return connectingRooms.Contains(channel);
    }

    public bool CanChatInChannel(string channel)
    {
        if (string.IsNullOrEmpty(channel))
            return false;

        var server = Server.Find(channel);

        return server != null && server.connection.IsConnected;
    }

    /// <summary>
    /// The channel list is replaced, but connecting rooms are appended. Each channel leaves
    /// connectingRooms when its AddServer callback runs, and for a new server that happens only
    /// after its socket connects, or when ConnectIfNeeded finds its server gone.
    /// </summary>
    public void ConnectAndSubscribe(params string[] newChannels)
    {
        channels.Clear();
        channels.AddRange(newChannels);
        connectingRooms.AddRange(newChannels);

        foreach (var channel in newChannels)
        {
            ChatClient.Instance.AddServer(channel, (server) =>
            {
                connectingRooms.Remove(channel);
            });
        }
    }

    public void ConnectIfNeeded(params string[] newChannels)
    {
        foreach (string channel in newChannels)
        {
            // A channel whose server was closed before it connected (the menu paused, the scene
            // changed) will never call back, so it is no longer connecting.
            if (Server.Find(channel) == null)
                connectingRooms.Remove(channel);

            // Channels that are already connected or still connecting are skipped, so repeated
            // calls do not open a second server for the same room.
            if (!CanChatInChannel(channel) && !IsConnectingToChannel(channel))
            {
                Debug.Log("connecting to chat channel: " + channel);
                // userData is set before connecting so that AddServer can send it as a PROP
                // command once the connection is up.
                Init(Profile.GetProfile().GetUsername());
                ConnectAndSubscribe(channel);
            }
        }
    }

    public void SendChatMessage(string channel, object message)
    {
        ChatClient.Instance.SendChatMessage(new ChatMessage(channel, message));
    }
}
