/*
 * Keeps the chat's socket connections and routes chat frames between them and the game. Server
 * groups rooms onto one TcpConnection, tracks every Server in the static allServers list, and
 * drives all their connections from one loop run on a ThreadedJob on multi-core devices or through
 * FakeThread otherwise. ChatClient maps each room to the connection it joined on and announces the
 * user with a PROP or PNG command once that connection is up. It parses incoming chunks into
 * per-room message histories and client lists, and sends outgoing messages, joining the room first
 * when no live mapping exists. Scene loads and app pause start and stop the loop.
 */
using UnityEngine;
using SimpleJson;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;
using System.Net.Sockets;
using System.Text;


public class Server
{
	private const string host = "backend.vallanex.example";
	private const int port = 9002;

    static ThreadedJob socketThread;

	/// <summary>
	/// Locked when servers are added, removed or updated from the loop, because the loop may run on
	/// another thread.
	/// </summary>
	public static List<Server> allServers = new List<Server>();
	public List<string> rooms = new List<string>();
	public TcpConnection connection = new TcpConnection();

    public Server(string room)
    {
		rooms.Add(room);
		lock (allServers)
			allServers.Add (this);

		Debug.Log("Created chat server " + this.ToString());
    }
	~Server()
	{
		connection.CloseConnection ();
		allServers.Remove (this);
	}

	public override string ToString ()
	{
		return string.Format ("{0}:{1} = {2}", host, port, string.Join(", ", rooms.ToArray()));
	}

	public static Server Find(string room)
	{
		for (int i = 0; i < allServers.Count; i++) 
		{
			if (allServers [i].rooms.Contains (room))
				return allServers [i];
		}

		return null;
	}

    /// <summary>
    /// Runs on the socket thread or FakeThread; the lock keeps the list from changing while each
    /// connection's Update runs, which can block in Connect.
    /// </summary>
    public static void UpdateConnections()
    {
        lock (allServers)
        {
            for (int i = 0; i < allServers.Count; i++)
            {
                allServers[i].connection.Update();
            }
        }
    }

    static bool isThreadingEnabled
    {
        get { return SystemInfo.processorCount > 1; }
    }


    static bool fakeThreadActive = false;

    /// <summary>
    /// The guards make repeated calls start at most one loop; SystemInfo.processorCount picks
    /// between a real thread and FakeThread.
    /// </summary>
    public static void StartThread()
    {
        if (isThreadingEnabled)
        {
            if (socketThread == null)
            {
                socketThread = new ThreadedJob();
                socketThread.loopThread = true;
                socketThread.loopWaitMs = 50;

                socketThread.Start(UpdateConnections);

                Debug.Log("Started socket thread");

            }
        }
        else
        {
            if (!fakeThreadActive)
            {
                fakeThreadActive = true;
                FakeThread.Instance.actions.Add(UpdateConnections);

                Debug.Log("Started socket thread");
            }
        }
    }

    /// <summary>
    /// Closes and forgets every server, so rooms have to be added again through AddServer after the
    /// next StartThread.
    /// </summary>
    public static void StopThread()
    {
        fakeThreadActive = false;

		lock (allServers)
		{
			for (int i = 0; i < allServers.Count; i++) 
			{
				allServers [i].connection.CloseConnection ();
			}

			allServers.Clear ();
		}

        if (isThreadingEnabled)
        {
            if (socketThread != null)
            {
                socketThread.Abort();
                socketThread = null;
            }
        }
        else
        {
            FakeThread.Instance.actions.Remove(UpdateConnections);
        }

        Debug.Log("Stopped socket thread, fake threads: " + FakeThread.Instance.actions.Count);
    }

    public static void RemoveRoom(string room)
    {
        Server server = Find(room);

        if (server != null)
        {        
            Debug.Log("Left room " + room);

            server.rooms.Remove(room);

			// A server with no rooms left is dropped from the list and its socket closed.
			if (server.rooms.Count == 0)
			{
				lock (allServers)
					allServers.Remove (server);
                server.connection.CloseConnection();
                Debug.Log("Removed server because no rooms");
            }
			else
				Debug.Log("Rooms after leave: " + string.Join (", ", server.rooms.ToArray ()));
        }
    }

    /// <summary>
    /// An existing server answers at once, whatever its connection state. Otherwise a new Server
    /// with its own connection is created, and the callback runs on the main thread after every
    /// successful Connect of that connection, reconnects included, so AddServer's lambda re-maps
    /// and re-announces the room each time. A server closed before connecting never calls back.
    /// </summary>
    public static void GetServer(string roomName, Action<Server> callback)
    {
        Debug.Log("get server for chat channel:" + roomName);

        Server server = Find(roomName);
        if (server != null)
        {
            callback(server);
            return;
        }

        // recheck
        server = Find(roomName);
        if (server == null)
        {
            server = new Server(roomName);

            server.connection.SetServer(host, port, () =>
            {
                callback(server);
            });
        }
        else
        {
            server.rooms.Add(roomName);
            callback(server);           
        }
    }
}

namespace VallaNex
{ 
    public class ChatClient : MonoBehaviour
    {
        public static ChatClient Instance;

        public static event Action<string> OnJoinedChannel;
        public static event Action<ChatMessage> OnMessageSent;
        public static event Action<ChatMessage> OnMessageReceived;
        
        public JsonObject userData;

        Dictionary<TcpConnection, byte[]> overflows = new Dictionary<TcpConnection, byte[]>();
        public int messageLimit = 50;

        /// <summary>
        /// Maps each room to the connection it was announced on. SendChatMessage writes only when
        /// this still matches the room's current server connection, so entries left behind by
        /// LeaveRoom or StopThread are detected.
        /// </summary>
        Dictionary<string, TcpConnection> connections = new Dictionary<string, TcpConnection>();
        Dictionary<string, JsonArray> clients = new Dictionary<string, JsonArray>();
        Dictionary<string, List<ChatMessage>> messages = new Dictionary<string, List<ChatMessage>>();

        /// <summary>
        /// Creates and stores an empty list for an unknown room, so callers get the live list that
        /// OnDataReceived appends to; an empty room name gets a fresh list that isn't stored.
        /// </summary>
        public List<ChatMessage> GetMessages(string room)
        {
            if (string.IsNullOrEmpty(room))
                return new List<ChatMessage>();

            if (!messages.ContainsKey(room))
                messages[room] = new List<ChatMessage>();

            return messages[room];
        }

        public JsonArray GetClients(string room)
        {
            if (string.IsNullOrEmpty(room))
                return new JsonArray();

            if (!clients.ContainsKey(room))
                clients[room] = new JsonArray();

            return clients[room];
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // only connect for main menu
            if (scene.name == Singleton.mainmenuScene)
                Server.StartThread();
            else
                Server.StopThread();

        }


        /// <summary>
        /// Only the first instance subscribes and starts the loop; later instances stay inert.
        /// </summary>
        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;

                TcpConnection.OnDataReceived += OnDataReceived;
                TcpConnection.OnConnected += OnConnected;

                SceneManager.sceneLoaded += OnSceneLoaded;

                Server.StartThread();
            }          
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                TcpConnection.OnDataReceived -= OnDataReceived;
                TcpConnection.OnConnected -= OnConnected;

                SceneManager.sceneLoaded -= OnSceneLoaded;

                Server.StopThread();
            }
        }

        /// <summary>
        /// Raised in the same main-thread action right after the connected callback, so a room that
        /// AddServer mapped there is already found. Because the TcpConnection object is reused, a
        /// reconnect clears the history of every room mapped to it.
        /// </summary>
        void OnConnected(TcpConnection conn, bool ok)
        {
            if (ok)
            {
                foreach (var kvp in connections)
                {
                    if (conn == kvp.Value)
                    {
                        messages.Remove(kvp.Key);
                    }
                }
            }
        }

        bool CheckIfConnected()
        {
			foreach (var server in Server.allServers)
			{
                if (!server.connection.IsConnected)
                    return false;
            }

            return true;
        }

        public void SetUserData(string room, JsonObject userData)
        {
            this.userData = userData;

            SendChatMessage(ChatMessage.CreateCommand(room, "PROP", userData));
        }

        public void LeaveRoom(string room)
        {
            if (string.IsNullOrEmpty(room))
                return;

            var server = Server.Find(room);
            if (server == null)
                return;

            // Sent before RemoveRoom because removing the last room closes the socket.
            SendChatMessage(ChatMessage.CreateCommand(room, "LVE"));

            Server.RemoveRoom(room);
        }

        public void AddServer(string room, Action<Server> callback)
        {
            Server.GetServer(room, (server) =>
            {
                // Without a connection the room isn't mapped or announced, but the callback still
                // runs.
                if (server.connection.IsConnected)
                {
                    connections[room] = server.connection;

                    if (userData != null)
                        SetUserData(room, userData);
                    else
                        SendChatMessage(ChatMessage.CreateCommand(room, "PNG"));
                }

                callback(server);
            });

        }

        /// <summary>
        /// Each connection's overflow buffer carries incomplete trailing bytes into its next call, where they are
        /// prepended to the new chunk.
        /// </summary>
        void OnDataReceived(TcpConnection conn, byte[] data)
        {
            byte[] overflow;
            overflows.TryGetValue(conn, out overflow);
            var messages = ChatMessage.ParseMessages(data, ref overflow);
            overflows[conn] = overflow;

            foreach (var msg in messages)
            {
                var data0 = msg.MessageJson;

                // Any frame with a non-empty command is a control message and never enters the
                // history; only INFO is acted on, and it replaces the room's client list.
                var command = data0.GetString("command", string.Empty);

                if (!string.IsNullOrEmpty(command))
                {
                    if (command == "INFO")
                    {
                        clients[msg.Room] = data0.GetArray("clients");

                        Debug.Log("Clients in " + msg.Room + " = " + clients[msg.Room].Count);
                    }

                    continue;
                }

                var list = GetMessages(msg.Room);
                list.Add(msg);

                // Trims the oldest entries: with messageLimit 50, a 51st message drops the first
                // one.
                if (list.Count > messageLimit)
                    list.RemoveRange(0, list.Count - messageLimit);

                if (OnMessageReceived != null)
                    OnMessageReceived(msg);

            }
        }

        public void SendChatMessage(ChatMessage msg)
        {
            var current = Server.Find(msg.Room);
            if (current != null && connections.ContainsKey(msg.Room) && connections[msg.Room] == current.connection)
            {
                var data = msg.Serialize();

                connections[msg.Room].Write(data);

                if (OnMessageSent != null)
                    OnMessageSent(msg);
            }
            else
            {
                // Joins the room and resends once the connection is up; if AddServer answers with
                // a server that isn't connected, the message is not sent.
                AddServer(msg.Room, (server) =>
                {
                    if (server.connection.IsConnected)
                    {
                        SendChatMessage(msg);
                    }
                });

                Debug.LogError("Not connected on server with room " + msg.Room);
            }
        }

        public bool IsPlayerOnline(string room, string device)
        {
            if (clients.ContainsKey(room))
            {
                // Matches the device field of the client list from the room's last INFO command;
                // before any INFO arrives the answer is false.
                foreach (JsonObject user in clients[room])
                {
                    if (user.GetString("device", string.Empty) == device)
                        return true;
                }
            }

            return false;
        }

        void OnApplicationPause(bool pause)
        {
            // Pausing closes every server, so after resume rooms must be joined again.
            if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
            {
                if (pause)
                    Server.StopThread();
                else
                    Server.StartThread();
            }
        }
    }
}
