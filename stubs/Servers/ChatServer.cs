// Stand-in for the chat server (backend.vallanex.example:9002): framed TCP chat rooms, one room per connection, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Servers
{
	/// <summary>Frames are 01..06, int32 room length, int32 message length, room, message (UTF-8 JSON). Commands PROP (the
	/// client's data), PNG and LVE change the room's client list, which goes to the room as INFO; any other message goes to
	/// every client in the room, the sender included. Bytes between frames (the keep-alive 0x01) are skipped.</summary>
	public sealed class ChatServer : IDisposable
	{
		static readonly byte[] Header = { 1, 2, 3, 4, 5, 6 };

		sealed class Client
		{
			public TcpClient Tcp;
			public string Room;
			public JsonObject Props = new JsonObject();
			public void Send(byte[] data)
			{
				lock (this) try { Tcp.GetStream().Write(data, 0, data.Length); } catch (Exception) { }
			}
		}

		readonly TcpListener listener;
		readonly object sync = new object();
		readonly List<Client> clients = new List<Client>();
		public ChatServer(int port = 9002)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
		}

		public void Start()
		{
			new Thread(() => {
				while (true)
				{
					Client c;
					try { c = new Client { Tcp = listener.AcceptTcpClient() }; } catch (Exception) { return; }
					lock (sync) clients.Add(c);
					new Thread(() => Serve(c)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Stop();
			lock (sync) foreach (var c in clients) c.Tcp.Dispose();
		}

		void Serve(Client c)
		{
			var pending = new List<byte>();
			var buffer = new byte[8192];
			try
			{
				for (int n; (n = c.Tcp.GetStream().Read(buffer, 0, buffer.Length)) > 0; )
				{
					pending.AddRange(buffer.Take(n));
					while (pending.Count > 0)
					{
						int h = Math.Min(pending.Count, Header.Length);
						if (!pending.Take(h).SequenceEqual(Header.Take(h))) { pending.RemoveAt(0); continue; }
						if (pending.Count < Header.Length + 8) break; // the rest of the frame is still coming
						byte[] head = pending.Take(Header.Length + 8).ToArray();
						int roomLength = BitConverter.ToInt32(head, 6), messageLength = BitConverter.ToInt32(head, 10);
						if (roomLength < 0 || messageLength < 0) { pending.RemoveAt(0); continue; }
						if (pending.Count < 14L + roomLength + messageLength) break;
						byte[] frame = pending.Take(14 + roomLength + messageLength).ToArray();
						pending.RemoveRange(0, frame.Length);
						OnFrame(c, frame, Encoding.UTF8.GetString(frame, 14, roomLength), Encoding.UTF8.GetString(frame, 14 + roomLength, messageLength));
					}
				}
			}
			catch (Exception) { }
			lock (sync)
			{
				clients.Remove(c);
				c.Tcp.Dispose();
				Info(c.Room);
			}
		}

		void OnFrame(Client c, byte[] frame, string room, string text)
		{
			JsonObject message;
			try { message = JsonNode.Parse(text) as JsonObject; } catch (Exception) { return; } // "PNG" of an empty message
			if (message == null) return;
			bool isCommand = message["isCommand"] is JsonValue v && v.TryGetValue(out bool b) && b;
			string command = isCommand ? message["command"]?.ToString() : null;
			lock (sync)
			{
				string old = c.Room;
				c.Room = command == "LVE" ? null : room;
				if (command == "PROP" && message["value"] is JsonObject props) c.Props = (JsonObject)props.DeepClone();
				if (old != c.Room) Info(old);
				if (old != c.Room || command == "PROP" || command == "PNG") Info(c.Room);
				if (isCommand) return;
				foreach (var other in clients.Where(o => o.Room == room).ToList()) other.Send(frame);
			}
		}

		/// <summary>Called locked: sends the room's client list to everyone in it.</summary>
		void Info(string room)
		{
			if (room == null) return;
			var inRoom = clients.Where(o => o.Room == room).ToList();
			var info = new JsonObject { ["isCommand"] = true, ["command"] = "INFO", ["clients"] = new JsonArray(inRoom.Select(o => (JsonNode)o.Props.DeepClone()).ToArray()) };
			byte[] frame = Frame(room, info.ToJsonString());
			foreach (var o in inRoom) o.Send(frame);
		}

		static byte[] Frame(string room, string message)
		{
			byte[] r = Encoding.UTF8.GetBytes(room), m = Encoding.UTF8.GetBytes(message);
			return Header.Concat(BitConverter.GetBytes(r.Length)).Concat(BitConverter.GetBytes(m.Length)).Concat(r).Concat(m).ToArray();
		}
	}
}
