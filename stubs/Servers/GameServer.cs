// Stand-in for the game's multiplayer server: room HTTP calls (keys 3, 5, 6), the control WebSocket and the UDP or WebSocket game relay, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Servers
{
	/// <summary>Rooms live while someone is in them; the first member is master and the next one takes over when it leaves.
	/// Room metadata is the JSON the master writes (type 1), player metadata what each player writes (type 3).</summary>
	public sealed class GameServer : IDisposable
	{
		sealed class Conn
		{
			public WebSocket Ws;
			public void Send(byte[] data)
			{
				lock (this)
					try { Ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult(); }
					catch (Exception) { }
			}
		}

		sealed class Member
		{
			public long Id;
			public DateTime Joined = DateTime.UtcNow;
			public Conn Control, Game;
			public IPEndPoint Udp;
			public byte[] Meta;
		}

		sealed class Room
		{
			public string Id;
			public int MaxPlayers;
			public long Master;
			public byte[] Meta;
			public List<Member> Members = new List<Member>();
			public Member Find(long id) { return Members.FirstOrDefault(m => m.Id == id); }
		}

		const short Heartbeat = 10000;
		readonly TcpListener listener;
		readonly UdpClient udp;
		readonly object sync = new object();
		readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
		readonly HashSet<TcpClient> open = new HashSet<TcpClient>();
		readonly int udpPort;

		public GameServer(int httpPort = 80)
		{
			listener = new TcpListener(IPAddress.Loopback, httpPort);
			listener.Start();
			udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
		}

		public void Start()
		{
			new Thread(() => {
				while (true)
				{
					TcpClient client;
					try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
					lock (open) open.Add(client);
					new Thread(() => { try { Serve(client); } catch (Exception) { } finally { lock (open) open.Remove(client); client.Dispose(); } }) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			new Thread(UdpLoop) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Stop();
			udp.Dispose();
			lock (open) foreach (var c in open) c.Dispose();
		}

		// ---------------- HTTP and WebSocket upgrade ----------------

		void Serve(TcpClient client)
		{
			var net = client.GetStream();
			string[] request = ReadLine(net).Split(' ');
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line = ReadLine(net); line != ""; line = ReadLine(net))
			{
				int colon = line.IndexOf(':');
				if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			string target = request.Length > 1 ? request[1] : "/";
			if (headers.TryGetValue("Upgrade", out string upgrade) && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
			{
				Socket(net, target, headers.TryGetValue("Sec-WebSocket-Key", out string key) ? key : "");
				return;
			}
			var args = new Dictionary<string, string>();
			Form(target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "", args);
			string host = headers.TryGetValue("Host", out string h) ? h.Split(':')[0] : "127.0.0.1";
			JsonObject reply;
			lock (sync) reply = Call(args, host);
			byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
			net.Write(head, 0, head.Length);
			net.Write(bytes, 0, bytes.Length);
		}

		static string ReadLine(Stream s)
		{
			var line = new StringBuilder();
			for (int b = s.ReadByte(); b >= 0 && b != '\n'; b = s.ReadByte()) if (b != '\r') line.Append((char)b);
			return line.ToString();
		}

		static void Form(string text, Dictionary<string, string> into)
		{
			foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				into[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
			}
		}

		/// <summary>The room calls; code 0 is success.</summary>
		JsonObject Call(Dictionary<string, string> args, string host)
		{
			string Arg(string name) { return args.TryGetValue(name, out string v) ? v : ""; }
			foreach (var r in rooms.Values.ToList()) Purge(r);
			rooms.TryGetValue(Arg("roomId"), out Room room);
			switch (Arg("key"))
			{
				case "3":
					var list = new JsonObject { ["code"] = 0 };
					foreach (var r in rooms.Values)
					{
						if (r.Meta == null || !(Parse(r.Meta) is JsonObject meta)) continue;
						meta["id"] = r.Id;
						meta["playerCount"] = r.Members.Count;
						list[r.Id] = meta.ToJsonString();
					}
					return list;
				case "5":
					return room == null ? new JsonObject { ["code"] = 1, ["msg"] = "no such room" } : new JsonObject { ["code"] = 0, ["ip"] = host + ":" + udpPort };
				case "6":
					if (!long.TryParse(Arg("userId"), out long user) || user <= 0 || Arg("roomId") == "") return new JsonObject { ["code"] = 1, ["msg"] = "bad user or room" };
					if (room == null)
						room = rooms[Arg("roomId")] = new Room { Id = Arg("roomId"), MaxPlayers = int.TryParse(Arg("maxPlayer"), out int max) && max > 0 ? max : 8 };
					var roomMeta = room.Meta == null ? null : Parse(room.Meta) as JsonObject;
					Member me = room.Find(user);
					if (me == null)
					{
						if (roomMeta?["kickPlayers"] is JsonArray kicked && kicked.Any(k => k != null && k.ToString() == user.ToString()))
							return new JsonObject { ["code"] = 3, ["msg"] = "kicked" };
						int capacity = roomMeta?["maxPlayers"] is JsonValue v && v.TryGetValue(out int m) && m > 0 ? m : room.MaxPlayers;
						if (room.Members.Count >= capacity) return new JsonObject { ["code"] = 2, ["msg"] = "room full" };
						room.Members.Add(me = new Member { Id = user });
					}
					me.Joined = DateTime.UtcNow;
					if (room.Find(room.Master) == null) room.Master = user;
					return new JsonObject { ["code"] = 0, ["masterId"] = room.Master, ["players"] = new JsonArray(room.Members.Select(p => (JsonNode)p.Id.ToString()).ToArray()) };
				default:
					return new JsonObject { ["code"] = 1, ["msg"] = "unknown key" };
			}
		}

		static JsonNode Parse(byte[] json)
		{
			try { return JsonNode.Parse(json); } catch (Exception) { return null; }
		}

		/// <summary>Drops players who joined over HTTP but never opened their control socket.</summary>
		void Purge(Room room)
		{
			foreach (var m in room.Members.Where(m => m.Control == null && DateTime.UtcNow - m.Joined > TimeSpan.FromSeconds(20)).ToList()) Leave(room, m);
		}

		/// <summary>Called locked: tells the others (9), picks a new master (10) and drops an empty room.</summary>
		void Leave(Room room, Member member)
		{
			if (!room.Members.Remove(member)) return;
			Notify(room, Message(9, BitConverter.GetBytes(member.Id)), null);
			if (room.Members.Count == 0) { rooms.Remove(room.Id); return; }
			if (room.Master != member.Id) return;
			room.Master = room.Members[0].Id;
			Notify(room, Message(10, new[] { (byte)room.Members.Count }.Concat(BitConverter.GetBytes(room.Master)).ToArray()), null);
		}

		static byte[] Message(short type, byte[] payload)
		{
			return BitConverter.GetBytes(type).Concat(payload).ToArray();
		}

		/// <summary>Sends a control message to every member with a control socket but the one left out.</summary>
		static void Notify(Room room, byte[] data, Member except)
		{
			foreach (var m in room.Members) if (m != except && m.Control != null) m.Control.Send(data);
		}

		// ---------------- WebSockets: /{room}/{player}/control and /{room}/{player} ----------------

		void Socket(NetworkStream net, string target, string key)
		{
			string[] parts = target.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries);
			bool control = parts.Length == 3 && parts[2] == "control";
			Room room = null;
			Member me = null;
			lock (sync)
				if ((parts.Length == 2 || control) && long.TryParse(parts[1], out long id) && rooms.TryGetValue(WebUtility.UrlDecode(parts[0]), out room))
					me = room.Find(id);
			if (me == null)
			{
				byte[] no = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				net.Write(no, 0, no.Length);
				return;
			}
			string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
			net.Write(head, 0, head.Length);
			var conn = new Conn { Ws = WebSocket.CreateFromStream(net, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.Zero }) };
			lock (sync)
			{
				if (control)
				{
					me.Control = conn;
					Notify(room, Message(8, BitConverter.GetBytes(me.Id)), me);
				}
				else me.Game = conn;
			}
			try
			{
				for (byte[] data; (data = Receive(conn.Ws)) != null; )
					if (control) OnControl(room, me, conn, data);
					else if (data.Length == 2 || (data.Length == 5 && data[4] == 1)) conn.Send(data); // heartbeat or ping: echoed
					else Relay(room, me, data);
			}
			finally
			{
				lock (sync)
				{
					if (control && me.Control == conn) Leave(room, me);
					if (me.Game == conn) me.Game = null;
				}
			}
		}

		static byte[] Receive(WebSocket ws)
		{
			var message = new MemoryStream();
			var buffer = new byte[65536];
			while (true)
			{
				WebSocketReceiveResult r;
				try { r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult(); }
				catch (Exception) { return null; }
				if (r.MessageType == WebSocketMessageType.Close) return null;
				message.Write(buffer, 0, r.Count);
				if (r.EndOfMessage) return message.ToArray();
			}
		}

		/// <summary>Control frames: a 2-byte type (2 and 4 come as 4-byte ints, 4 then has the 4-byte player id), then the payload.</summary>
		void OnControl(Room room, Member me, Conn conn, byte[] data)
		{
			if (data.Length < 2) return;
			byte[] payload = data.Skip(2).ToArray();
			lock (sync)
				switch (BitConverter.ToInt16(data, 0))
				{
					case 1:
						if (room.Master != me.Id) return;
						room.Meta = payload;
						Notify(room, Message(2, payload), me);
						break;
					case 2:
						if (room.Meta != null) conn.Send(Message(2, room.Meta));
						break;
					case 3:
						me.Meta = payload;
						Notify(room, Message(4, payload), me);
						break;
					case 4:
						if (data.Length < 8) return;
						int asked = BitConverter.ToInt32(data, 4);
						foreach (var m in room.Members) if (m != me && m.Meta != null && m.Id == asked) conn.Send(Message(4, m.Meta));
						break;
					case 5:
						conn.Send(Message(5, BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())));
						break;
					case Heartbeat:
						conn.Send(data);
						break;
				}
		}

		/// <summary>Sends [int32 id][17 car bytes][8 timestamp] records (the sender's and its bots') to the room's other players.</summary>
		void Relay(Room room, Member from, byte[] records)
		{
			List<Member> to;
			lock (sync) to = room.Members.Where(m => m != from).ToList();
			foreach (var m in to)
			{
				if (m.Udp != null)
					try { udp.Send(records, records.Length, m.Udp); } catch (Exception) { }
				else m.Game?.Send(records);
			}
		}

		/// <summary>Datagrams: [int64 room][int64 player] then the player's record without its id, or the ping byte 1, which is echoed as [int32 id][1].</summary>
		void UdpLoop()
		{
			var from = new IPEndPoint(IPAddress.Any, 0);
			while (true)
			{
				byte[] data;
				try { data = udp.Receive(ref from); }
				catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
				catch (Exception) { return; }
				if (data.Length < 17) continue;
				int id = (int)BitConverter.ToInt64(data, 8);
				Room room;
				Member me;
				lock (sync)
				{
					if (!rooms.TryGetValue(BitConverter.ToInt64(data, 0).ToString(), out room) || (me = room.Find(id)) == null) continue;
					me.Udp = new IPEndPoint(from.Address, from.Port);
				}
				byte[] record = BitConverter.GetBytes(id).Concat(data.Skip(16)).ToArray();
				if (data.Length == 17 && data[16] == 1)
					try { udp.Send(record, record.Length, from); } catch (Exception) { }
				else Relay(room, me, record);
			}
		}
	}
}
