// Stand-in for the game's HTTP backend: answers the paths Backend.cs calls, on 127.0.0.1, from state kept per player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Servers
{
	public sealed partial class BackendServer : IDisposable
	{
		static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
		readonly TcpListener listener;
		readonly string dataFile;
		readonly object sync = new object();
		readonly Random rnd = new Random();

		public BackendState State { get; private set; } = new BackendState();
		public Catalog Catalog = new Catalog();
		/// <summary>Store receipts counted as paid; empty, so in-app purchases are refused unless a test adds one.</summary>
		public HashSet<string> ValidReceipts = new HashSet<string>();
		public string Url { get; }

		public BackendServer(int port = 0, string dataFile = null)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			this.dataFile = dataFile;
			if (dataFile != null && File.Exists(dataFile))
				State = JsonSerializer.Deserialize<BackendState>(File.ReadAllText(dataFile), Json);
		}

		/// <summary>Accepts connections on a background thread; each request is answered and its connection closed.</summary>
		public void Start()
		{
			new Thread(() => {
				while (true)
				{
					try { var client = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Handle(client)); }
					catch (Exception) { return; }
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() { listener.Stop(); }

		/// <summary>Sends a gift: the amount is credited and a message of that type ("diamonds", "text")
		/// waits in the player's economy until /messages/clear.</summary>
		public void Gift(string device, string type, int amount, string text)
		{
			lock (sync)
			{
				var p = State.Players[device];
				if (type == "diamonds") p.Diamonds += amount;
				p.Messages.Add(new Message { Id = State.NextMessageId++, Type = type, Amount = amount, Source = "admin", Text = text });
			}
		}

		public void AddNews(string subject, string content)
		{
			lock (sync) State.News.Add(new NewsItem { Id = State.NextNewsId++, Subject = subject, Content = content, Time = DateTime.UtcNow });
		}

		/// <summary>One call: the player (after the login header's checks), the JSON parameters, the path's parts.</summary>
		sealed class Call
		{
			public Player P;
			public JsonObject Args;
			public string[] Seg;
			public string RealDevice;
			public long Now;
			public Dictionary<string, byte[]> Parts;
		}

		/// <summary>One HTTP/1.1 request as the game's WWW sends it: a body by Content-Length, gzip when so marked.</summary>
		sealed class Request
		{
			public string Target;
			public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public byte[] Body = new byte[0];
			public string Header(string name) { return Headers.TryGetValue(name, out string v) ? v : ""; }
		}

		void Handle(TcpClient client)
		{
			using (client)
			using (var net = client.GetStream())
			{
				net.ReadTimeout = 10000;
				var stream = new BufferedStream(net);
				JsonObject reply;
				byte[] raw = null;
				var req = new Request();
				try
				{
					string[] lines = ReadLine(stream).Split(' ');
					req.Target = lines.Length > 1 ? lines[1] : "/";
					for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
					{
						int colon = line.IndexOf(':');
						if (colon > 0) req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
					}
					var body = new MemoryStream();
					if (int.TryParse(req.Header("content-length"), out int length)) Copy(stream, body, length);
					req.Body = body.ToArray();
					if (req.Header("content-encoding").Contains("gzip"))
						using (var gz = new GZipStream(new MemoryStream(req.Body), CompressionMode.Decompress)) { var o = new MemoryStream(); gz.CopyTo(o); req.Body = o.ToArray(); }
					lock (sync)
					{
						reply = Dispatch(req, out raw);
						if (dataFile != null) File.WriteAllText(dataFile, JsonSerializer.Serialize(State, Json));
					}
				}
				catch (Exception e) { reply = Error("SERVER_ERROR " + e.Message); }
				try
				{
					string type = "application/octet-stream", encoding = "";
					byte[] bytes = raw;
					if (bytes == null)
					{
						type = "application/json";
						bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Json));
						if (req.Header("accept-encoding").Contains("gzip"))
						{
							var o = new MemoryStream();
							using (var gz = new GZipStream(o, CompressionMode.Compress)) gz.Write(bytes, 0, bytes.Length);
							bytes = o.ToArray();
							encoding = "Content-Encoding: gzip\r\n";
						}
					}
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\n" + encoding + "Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
					net.Write(head, 0, head.Length);
					net.Write(bytes, 0, bytes.Length);
				}
				catch (Exception) { }
			}
		}

		static string ReadLine(Stream s)
		{
			var line = new StringBuilder();
			for (int b = s.ReadByte(); b >= 0 && b != '\n'; b = s.ReadByte()) if (b != '\r') line.Append((char)b);
			return line.ToString();
		}

		static void Copy(Stream from, Stream to, int count)
		{
			var buffer = new byte[8192];
			for (int n; count > 0 && (n = from.Read(buffer, 0, Math.Min(buffer.Length, count))) > 0; count -= n) to.Write(buffer, 0, n);
		}

		JsonObject Dispatch(Request req, out byte[] raw)
		{
			raw = null;
			byte[] body = req.Body;
			string path = "/" + string.Join("/", WebUtility.UrlDecode(req.Target.Split('?')[0]).Split('/', StringSplitOptions.RemoveEmptyEntries));
			var c = new Call { Seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries), Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
			// Paths the game calls without the login header.
			if (path == "/region") return Ok(new JsonObject { ["region"] = Catalog.Region });
			if (path == "/load/shared") { raw = State.SharedSave == null ? new byte[0] : ServedConfig(); return null; }
			if (path == "/event") return Analytics(Encoding.UTF8.GetString(body));

			// The envelope Backend.RequestJSON sends: the login header, then JSON (gzip) or a multipart form.
			var login = ParseObject(req.Header("login"));
			if (login == null) return Error("NO_LOGIN");
			string device = Str(login, "device"), version = Str(login, "version") ?? "";
			c.RealDevice = Str(login, "realDevice") ?? "";
			if (OlderThan(version, Catalog.MinVersion)) return Error("OLD_VERSION");
			if (!SameHash(Str(login, "hash"), device + (long)Num(login["platform"]) + (long)Num(login["timestamp"]) + version))
				return Error("INVALID_HASH");

			string argsText = null;
			if (req.Header("content-type").StartsWith("multipart/form-data"))
			{
				c.Parts = Multipart(body, req.Header("content-type"));
				if (c.Parts.TryGetValue("json", out byte[] j)) argsText = Encoding.UTF8.GetString(j);
			}
			else if (body.Length > 0) argsText = Encoding.UTF8.GetString(body);
			if (argsText != null)
			{
				c.Args = ParseObject(argsText);
				if (c.Args == null) return Error("INVALID_JSON");
				if (!SameHash(Str(login, "request_hash"), argsText)) return Error("INVALID_REQUEST_HASH");
			}

			// A new device gets a new player at /login; a known one must bring its password, MD5(player id), or an
			// empty one from the device it is locked to (the first calls after install, before the id is stored).
			if (!State.Players.TryGetValue(device ?? "", out c.P))
			{
				if (path != "/login" || string.IsNullOrEmpty(device)) return Error("UNKNOWN_DEVICE");
				c.P = NewPlayer(device, c.Now);
			}
			else
			{
				string pass = Str(login, "pass"), lockId = c.P.LockDeviceId();
				bool ok = SameHash(pass, c.P.Id.ToString()) || (SameHash(pass, "") && (lockId == "" || lockId == c.RealDevice));
				if (!ok) return Error("WRONG_PASSWORD");
			}
			// An account locked to another phone is in use there; /account/lock takes it over, from the account list.
			if (path != "/account/lock" && path != "/accounts" && c.P.LockDeviceId() != "" && c.P.LockDeviceId() != c.RealDevice) return Error("ACCOUNT_IN_USE");

			switch (path)
			{
				case "/login": return Login(c);
				case "/economy/purchase": return Purchase(c);
				case "/profile/update": return ProfileUpdate(c);
				case "/friends/update": return FriendsUpdate(c);
				case "/friends": case "/friends/true": return FriendList(c);
				case "/game/end": return GameEnd(c);
				case "/matchmaking": return Matchmaking(c);
				case "/matchmaking/cancel": State.Queue.Remove(c.P.Id); return Ok();
				case "/challenge/daily": return Ok(new JsonObject { ["challenge"] = Challenge(c.P, c.Now) });
				case "/status/check": return Ok(new JsonObject { ["server_status"] = 1 });
				case "/career/finish": return CareerFinish(c);
				case "/clan": return ClanCall(c);
				case "/messages/clear": c.P.Messages.Clear(); return Ok();
				case "/account/lock": return LockAccount(c);
				case "/accounts": return Accounts(c);
				case "/news": return News();
				case "/save": return Save(c);
				case "/load": return Ok(c.P.Save == null ? null : new JsonObject { ["save"] = new JsonObject { ["version"] = c.P.SaveVersion } });
				case "/load/binary": raw = c.P.Save ?? new byte[0]; return null;
				case "/test/chest": return TestChest(c);
			}
			string[] s = c.Seg;
			if (s.Length == 3 && s[0] == "highscores" && s[1] == "post") return PostScore(c, s[2]);
			if (s.Length == 4 && s[0] == "highscores" && s[1] == "list" && s[2] == "friends") return FriendScores(c, s[3]);
			if (s.Length == 5 && s[0] == "highscores" && s[1] == "list") return ListScores(c, s[2], s[3], s[4]);
			if (s.Length == 3 && s[0] == "highscores" && s[1] == "metadata") return Metadata(s[2]);
			if (s.Length == 4 && s[0] == "highscores" && s[1] == "ghost") return Ghost(c, s[2], s[3]);
			if (s.Length >= 4 && s[0] == "rank" && s[1] == "list") return RankList(s[2], s[3], s.Length > 4 && s[4] == "true");
			if (s.Length == 2 && s[0] == "profile") return PlayerProfile(s[1]);
			return Error("UNKNOWN_PATH");
		}

		JsonObject Save(Call c)
		{
			if (c.Parts == null || !c.Parts.TryGetValue("save", out byte[] data)) return Error("NO_SAVE_DATA");
			c.P.Save = data;
			c.P.SaveVersion = Int(c.Args, "version");
			return Ok();
		}

		SharedConfig Shared() { return new SharedConfig(State.SharedSave); }

		/// <summary>The published shared config with the season's end on the server's clock: the end of the month (UTC).</summary>
		byte[] ServedConfig()
		{
			var config = Shared();
			var now = DateTime.UtcNow;
			config.SetInt("nextSeasonTimestamp", (int)new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1).ToUnixTimeSeconds());
			return config.Compressed();
		}

		/// <summary>VallaNex.Analytics: the hash is MD5 of the JSON as it was before "hash" was appended, plus its key.</summary>
		JsonObject Analytics(string text)
		{
			var o = ParseObject(text);
			int at = text.LastIndexOf(",\"hash\":", StringComparison.Ordinal);
			if (o == null || at < 0 || !SameHash(Str(o, "hash"), text.Substring(0, at) + "}" + "YOUR_ANALYTICS_SECRET_KEY"))
				return new JsonObject { ["status"] = "error", ["message"] = "INVALID_HASH" };
			State.AnalyticsEvents += (o["events"] as JsonArray)?.Count ?? 0;
			return new JsonObject { ["status"] = "success", ["server_ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
		}

		/// <summary>The form parts by name, as Unity's WWWForm lays them out.</summary>
		static Dictionary<string, byte[]> Multipart(byte[] body, string contentType)
		{
			var parts = new Dictionary<string, byte[]>();
			byte[] boundary = Encoding.ASCII.GetBytes("--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value);
			int pos = IndexOf(body, boundary, 0);
			while (pos >= 0)
			{
				int start = pos + boundary.Length;
				int head = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
				int next = head < 0 ? -1 : IndexOf(body, boundary, head + 4);
				if (next < 0) break;
				int end = next >= 2 && body[next - 2] == '\r' && body[next - 1] == '\n' ? next - 2 : next;
				string name = Regex.Match(Encoding.UTF8.GetString(body, start, head - start), "name=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
				parts[name] = body.Skip(head + 4).Take(end - head - 4).ToArray();
				pos = next;
			}
			return parts;
		}

		static int IndexOf(byte[] data, byte[] what, int from)
		{
			for (int i = from; i <= data.Length - what.Length; i++)
			{
				int k = 0;
				while (k < what.Length && data[i + k] == what[k]) k++;
				if (k == what.Length) return i;
			}
			return -1;
		}

		static bool OlderThan(string version, string min) { return min != "" && Version.Parse(version) < Version.Parse(min); }

		static bool SameHash(string hash, string text)
		{
			string md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));
			return string.Equals(hash, md5, StringComparison.OrdinalIgnoreCase);
		}

		static JsonObject ParseObject(string text)
		{
			try { return string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
		}

		static string Str(JsonObject o, string key)
		{
			var n = o?[key];
			return n == null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
		}

		static double Num(JsonNode n)
		{
			if (n == null) return 0;
			var kind = n.GetValueKind();
			if (kind == JsonValueKind.Number) return n.GetValue<double>();
			if (kind == JsonValueKind.String && double.TryParse(n.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
			return kind == JsonValueKind.True ? 1 : 0;
		}

		static int Int(JsonObject o, string key) { return (int)Num(o?[key]); }

		static bool Bool(JsonObject o, string key)
		{
			var n = o?[key];
			return n != null && (n.GetValueKind() == JsonValueKind.True || (n.GetValueKind() == JsonValueKind.String && n.GetValue<string>() == "true"));
		}

		static JsonArray Arr<T>(IEnumerable<T> items) { return new JsonArray(items.Select(x => (JsonNode)JsonValue.Create(x)).ToArray()); }

		static string Date(DateTime t) { return t.ToString("o", CultureInfo.InvariantCulture); }

		static JsonObject Ok(JsonObject o = null) { o = o ?? new JsonObject(); o["status"] = "ok"; return o; }

		static JsonObject Error(string message) { return new JsonObject { ["status"] = "error", ["message"] = message }; }
	}
}
