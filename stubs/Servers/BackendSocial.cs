// Stand-in for the game's HTTP backend: profiles, friends, ranks, accounts, news, highscores with ghosts, and clans.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Servers
{
	public sealed partial class BackendServer
	{
		Player ById(int id) { return State.Players.Values.FirstOrDefault(x => x.Id == id); }

		/// <summary>The profile root the game keeps (Profile.root): identity, rank, wins, clan and the free-form "profile".</summary>
		JsonObject PublicProfile(Player p)
		{
			var clan = ClanOf(p, true);
			return new JsonObject {
				["id"] = p.Id, ["device"] = p.Device, ["username"] = p.Username, ["rank"] = p.Rank, ["country"] = p.Country,
				["legendaryTrophies"] = p.LegendaryTrophies, ["wins"] = p.Wins, ["facebook"] = p.Facebook, ["social"] = p.Social,
				["clanTag"] = clan?.Tag ?? "", ["clanName"] = clan?.Name ?? "", ["clanId"] = clan?.Id ?? 0, ["clanIcon"] = clan?.Icon.DeepClone(),
				["created"] = Date(p.Created), ["last_login"] = Date(p.LastLogin), ["profile"] = p.Profile.DeepClone(),
			};
		}

		JsonObject PlayerProfile(string device)
		{
			if (!State.Players.TryGetValue(device, out Player p)) return Error("NOT_FOUND");
			var profile = PublicProfile(p);
			profile["economy"] = new JsonObject { ["xp"] = XpJson(p) };
			return Ok(new JsonObject { ["profile"] = profile });
		}

		/// <summary>Takes the uploaded profile root: name (free from the default "Player" or while free changes last, else the
		/// shared nameChangePrice in diamonds), social ids, country, the push id and the "profile" object; rank and the rest stay the server's.</summary>
		JsonObject ProfileUpdate(Call c)
		{
			Player p = c.P;
			string name = Str(c.Args, "username");
			if (name != null && name != p.Username)
			{
				if (name.Trim().Length == 0) return Error("INVALID_NAME");
				if (p.Username != "Player")
				{
					if (p.FreeNameChanges > 0) p.FreeNameChanges--;
					else { string err = Pay(p, Shared().Int("nameChangePrice", 0), true); if (err != null) return Error(err); }
				}
				p.Username = name;
			}
			p.Facebook = Str(c.Args, "facebook") ?? p.Facebook;
			p.Social = Str(c.Args, "social") ?? p.Social;
			p.Country = Str(c.Args, "country") ?? p.Country;
			p.OneSignal = Str(c.Args, "onesignal") ?? p.OneSignal;
			if (c.Args?["profile"] is JsonObject profile)
				foreach (var kv in profile)
					if (kv.Key != "lockDeviceId") p.Profile[kv.Key] = kv.Value?.DeepClone();
			return Ok(new JsonObject { ["diamonds"] = p.Diamonds, ["freeNameChanges"] = p.FreeNameChanges });
		}

		JsonObject LockAccount(Call c)
		{
			string realDevice = Str(c.Args, "realDevice");
			if (string.IsNullOrEmpty(realDevice) || realDevice != c.RealDevice) return Error("INVALID_DEVICE");
			c.P.Profile["lockDeviceId"] = realDevice;
			return Ok();
		}

		/// <summary>Accounts tied to the caller: the same Facebook or social id, or made or locked on the same phone.</summary>
		IEnumerable<Player> Linked(Player p, string realDevice)
		{
			return State.Players.Values.Where(q => q == p || (p.Facebook != "" && q.Facebook == p.Facebook) || (p.Social != "" && q.Social == p.Social)
				|| q.Device == realDevice || q.LockDeviceId() == realDevice);
		}

		JsonObject AccountRow(Player q, long now) { var row = PublicProfile(q); row["economy"] = Economy(q, now); return row; }

		JsonObject Accounts(Call c)
		{
			return Ok(new JsonObject { ["accounts"] = new JsonArray(Linked(c.P, c.RealDevice).Select(q => (JsonNode)AccountRow(q, c.Now)).ToArray()) });
		}

		JsonObject FriendsUpdate(Call c)
		{
			var social = c.Args?["friends"]?["social"] as JsonArray;
			if (social == null) return Error("INVALID_FRIENDS");
			c.P.Friends = social.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
			return Ok();
		}

		IEnumerable<Player> FriendsOf(Player p)
		{
			return State.Players.Values.Where(q => q == p || (q.Social != "" && p.Friends.Contains(q.Social)) || (q.Facebook != "" && p.Friends.Contains(q.Facebook)));
		}

		JsonObject RankRow(Player q)
		{
			return new JsonObject {
				["id"] = q.Id, ["device"] = q.Device, ["username"] = q.Username, ["clanTag"] = ClanOf(q, true)?.Tag ?? "", ["rank"] = q.Rank,
				["legendaryTrophies"] = q.LegendaryTrophies, ["facebook"] = q.Facebook, ["social"] = q.Social, ["country"] = q.Country,
			};
		}

		static IEnumerable<Player> ByRank(IEnumerable<Player> players, bool legends)
		{
			return players.OrderByDescending(q => legends ? q.LegendaryTrophies : q.Rank).ThenBy(q => q.Id);
		}

		JsonObject FriendList(Call c)
		{
			var rows = ByRank(FriendsOf(c.P), c.Seg.Length > 1).Select(q => (JsonNode)RankRow(q));
			return Ok(new JsonObject { ["friends"] = new JsonArray(rows.ToArray()) });
		}

		/// <summary>"a-b" is an inclusive range of places counted from 1.</summary>
		static IEnumerable<T> Range<T>(IEnumerable<T> items, string range)
		{
			var ab = range.Split('-');
			int a = ab.Length > 0 && int.TryParse(ab[0], out int x) ? Math.Max(1, x) : 1;
			int b = ab.Length > 1 && int.TryParse(ab[1], out int y) ? y : a + 99;
			return items.Skip(a - 1).Take(Math.Max(0, b - a + 1));
		}

		JsonObject RankList(string range, string country, bool legends)
		{
			var players = State.Players.Values.Where(q => country == "ALL" || q.Country == country);
			var rows = Range(ByRank(players, legends), range).Select(q => (JsonNode)RankRow(q));
			return Ok(new JsonObject { ["ranks"] = new JsonArray(rows.ToArray()) });
		}

		JsonObject News()
		{
			var rows = State.News.OrderByDescending(n => n.Id).Select(n => (JsonNode)new JsonObject {
				["id"] = n.Id, ["version"] = n.Subject, ["content"] = n.Content, ["ts"] = Date(n.Time) });
			return Ok(new JsonObject { ["news"] = new JsonArray(rows.ToArray()) });
		}

		// ---- Highscores: a player's best time per leaderboard and car, with the ghost metadata posted with it.

		JsonObject ScoreRow(Score s, bool withMetadata)
		{
			var q = ById(s.PlayerId);
			var row = new JsonObject {
				["id"] = s.Id, ["highscore"] = s.Time, ["username"] = q.Username, ["clanTag"] = ClanOf(q, true)?.Tag ?? "", ["car"] = s.Car,
				["skin"] = s.Skin, ["filterdata"] = s.Car, ["country"] = q.Country, ["playerrank"] = q.Rank, ["facebook"] = q.Facebook, ["social"] = q.Social,
			};
			if (withMetadata) row["metadata"] = s.Metadata?.DeepClone();
			return row;
		}

		static IEnumerable<Score> BestPerPlayer(IEnumerable<Score> scores)
		{
			return scores.GroupBy(s => s.PlayerId).Select(g => g.OrderBy(s => s.Time).First()).OrderBy(s => s.Time).ThenBy(s => s.Id);
		}

		JsonObject Scores(IEnumerable<Score> scores) { return Ok(new JsonObject { ["scores"] = new JsonArray(scores.Select(s => (JsonNode)ScoreRow(s, false)).ToArray()) }); }

		/// <summary>Keeps the time if it beats the player's best with that car; answers the world and country records as they
		/// stood before it (RankSystem compares its time with them).</summary>
		JsonObject PostScore(Call c, string board)
		{
			double time = Num(c.Args?["score"]);
			string car = Str(c.Args, "filter");
			if (time <= 0 || string.IsNullOrEmpty(car)) return Error("INVALID_SCORE");
			var onBoard = State.Scores.Where(s => s.Board == board).ToList();
			var score = new JsonObject();
			if (onBoard.Count > 0) score["worldRecord"] = onBoard.Min(s => s.Time);
			var local = onBoard.Where(s => ById(s.PlayerId).Country == c.P.Country).ToList();
			if (local.Count > 0) score["localRecord"] = local.Min(s => s.Time);
			var mine = onBoard.FirstOrDefault(s => s.PlayerId == c.P.Id && s.Car == car);
			if (mine == null || time < mine.Time)
			{
				if (mine != null) State.Scores.Remove(mine);
				var md = c.Args["metadata"] as JsonObject;
				mine = new Score { Id = State.NextScoreId++, PlayerId = c.P.Id, Board = board, Car = car, Skin = Str(md, "skin") ?? "", Time = time, Metadata = (JsonObject)md?.DeepClone() };
				State.Scores.Add(mine);
			}
			score["id"] = mine.Id;
			score["highscore"] = mine.Time;
			return Ok(new JsonObject { ["score"] = score });
		}

		/// <summary>"{country}-{filter}": ALL or a country; a car, or 0 for every car (each player's best once).</summary>
		JsonObject ListScores(Call c, string board, string countryFilter, string range)
		{
			int dash = countryFilter.IndexOf('-');
			string country = dash < 0 ? countryFilter : countryFilter.Substring(0, dash), filter = dash < 0 ? "0" : countryFilter.Substring(dash + 1);
			var scores = State.Scores.Where(s => s.Board == board && (filter == "0" || s.Car == filter) && (country == "ALL" || ById(s.PlayerId).Country == country));
			return Scores(Range(filter == "0" ? BestPerPlayer(scores) : scores.OrderBy(s => s.Time).ThenBy(s => s.Id), range));
		}

		JsonObject FriendScores(Call c, string board)
		{
			var friends = FriendsOf(c.P).Select(q => q.Id).ToList();
			return Scores(BestPerPlayer(State.Scores.Where(s => s.Board == board && friends.Contains(s.PlayerId))));
		}

		JsonObject Metadata(string id)
		{
			var s = State.Scores.FirstOrDefault(x => x.Id.ToString() == id);
			return s == null ? Error("NOT_FOUND") : Ok(new JsonObject { ["metadata"] = s.Metadata?.DeepClone() ?? new JsonObject() });
		}

		/// <summary>The ghost to race: the slowest time with that car that still beats the player's best (the slowest of all
		/// when the player has none, the fastest when nobody beats it).</summary>
		JsonObject Ghost(Call c, string board, string car)
		{
			var mine = State.Scores.FirstOrDefault(s => s.Board == board && s.Car == car && s.PlayerId == c.P.Id);
			var others = State.Scores.Where(s => s.Board == board && s.Car == car && s.PlayerId != c.P.Id && s.Metadata?["ghost"] != null).OrderBy(s => s.Time).ToList();
			var pick = mine == null ? others.LastOrDefault() : others.LastOrDefault(s => s.Time < mine.Time) ?? others.FirstOrDefault();
			return pick == null ? Error("NO_GHOST") : Ok(new JsonObject { ["score"] = ScoreRow(pick, true) });
		}

		// ---- Clans: /clan takes flag-keyed actions (ClanHelper); every answer carries the caller's own "clan".

		Clan ClanOf(Player p, bool accepted)
		{
			return State.Clans.FirstOrDefault(cl => cl.Members.Any(m => m.Player == p.Id && (!accepted || m.Permissions > 0)));
		}

		static List<Member> Accepted(Clan cl) { return cl.Members.Where(m => m.Permissions > 0).ToList(); }

		int ClanScore(Clan cl) { return Accepted(cl).Sum(m => ById(m.Player).Rank); }

		List<Clan> RankedClans() { return State.Clans.OrderByDescending(ClanScore).ThenBy(cl => cl.Id).ToList(); }

		JsonObject ClanRow(Clan cl)
		{
			return new JsonObject {
				["id"] = cl.Id, ["name"] = cl.Name, ["tag"] = cl.Tag, ["description"] = cl.Description, ["clanScore"] = ClanScore(cl),
				["memberCount"] = Accepted(cl).Count, ["clanSize"] = Catalog.ClanSize, ["icon"] = cl.Icon.DeepClone(),
			};
		}

		JsonObject MyClan(Player p)
		{
			var cl = ClanOf(p, true);
			if (cl == null) return new JsonObject { ["isPlayerInClan"] = false };
			var members = cl.Members.Select(m => { var q = ById(m.Player); return (JsonNode)new JsonObject {
				["player"] = q.Id, ["permissions"] = m.Permissions, ["username"] = q.Username, ["rank"] = q.Rank, ["joined"] = Date(m.Joined) }; });
			return new JsonObject {
				["isPlayerInClan"] = true, ["clanId"] = cl.Id, ["clanName"] = cl.Name, ["clanTag"] = cl.Tag, ["description"] = cl.Description,
				["clanScore"] = ClanScore(cl), ["clanSize"] = Catalog.ClanSize, ["clanIcon"] = cl.Icon.DeepClone(), ["members"] = new JsonArray(members.ToArray()),
			};
		}

		JsonObject ClanProfile(Clan cl)
		{
			var row = ClanRow(cl);
			var accepted = Accepted(cl);
			row["clanId"] = cl.Id;
			row["avgRank"] = accepted.Count == 0 ? 0 : ClanScore(cl) / accepted.Count;
			row["players"] = new JsonArray(cl.Members.Select(m => { var q = ById(m.Player); return (JsonNode)new JsonObject {
				["id"] = q.Id, ["username"] = q.Username, ["rank"] = q.Rank, ["permissions"] = m.Permissions, ["device"] = q.Device,
				["facebook"] = q.Facebook, ["social"] = q.Social }; }).ToArray());
			return row;
		}

		JsonObject ClanPage(List<Clan> clans, int start, int count)
		{
			start = Math.Max(0, start);
			var rows = clans.Skip(start).Take(count > 0 ? count : 50).Select(cl => (JsonNode)ClanRow(cl));
			return new JsonObject { ["clans"] = new JsonArray(rows.ToArray()), ["startRank"] = start };
		}

		JsonObject ClanCall(Call c)
		{
			Player p = c.P;
			JsonObject a = c.Args ?? new JsonObject(), reply = new JsonObject();
			string err = null;
			if (Bool(a, "createClan")) err = CreateClan(p, Str(a, "createClanName") ?? "", Str(a, "createClanTag") ?? "", a["iconJson"] as JsonObject);
			else if (Bool(a, "joinClan")) err = JoinClan(p, Int(a, "joinClanId"));
			else if (Bool(a, "leaveClan")) err = LeaveClan(p);
			else if (Bool(a, "kickPlayer")) err = SetMember(p, Int(a, "kickPlayerId"), -1);
			else if (Bool(a, "playerPermissions")) err = SetMember(p, Int(a, "playerPermissionsId"), Math.Clamp(Int(a, "playerPermissionsValue"), 0, 10));
			else if (Bool(a, "listClans")) reply = ClanPage(RankedClans(), Int(a, "start"), Int(a, "count"));
			else if (Bool(a, "listPlayers"))
			{
				var cl = State.Clans.FirstOrDefault(x => x.Id == Int(a, "clanId"));
				if (cl == null) err = "NOT_FOUND"; else reply = ClanProfile(cl);
			}
			else if (Bool(a, "searchClan") && Str(a, "searchString") == "") reply = ClanPage(RankedClans(), Int(a, "start"), Int(a, "count"));
			else if (Bool(a, "searchClan"))
			{
				// The ranked page around the first clan whose name or tag holds the text, or else whose score is at or below the
				// given rank (the last if none is); ClanBrowseController places it from startRank and scrolls to searchedRank.
				var ranked = RankedClans();
				string text = Str(a, "searchString");
				int count = Math.Max(1, Int(a, "count")), at;
				if (text != null)
					at = ranked.FindIndex(cl => cl.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || cl.Tag.Contains(text, StringComparison.OrdinalIgnoreCase));
				else
				{
					at = ranked.FindIndex(cl => ClanScore(cl) <= Int(a, "rank"));
					at = Math.Max(0, at < 0 ? ranked.Count - 1 : at);
				}
				reply = at < 0 ? new JsonObject { ["clans"] = new JsonArray() } : ClanPage(ranked, at - count / 2, count);
				if (at >= 0) reply["searchedRank"] = at;
			}
			if (err != null) return Error(err);
			reply["clan"] = MyClan(p);
			return Ok(reply);
		}

		/// <summary>The same checks as ClanMenuController.OnCreateClan, and the shared newClanDiamonds price.</summary>
		string CreateClan(Player p, string name, string tag, JsonObject icon)
		{
			if (ClanOf(p, true) != null) return "ALREADY_IN_CLAN";
			if (name.Length < 4 || tag.Length < 2 || tag.Length > 4 || tag.IndexOfAny("[]()".ToCharArray()) >= 0) return "INVALID_NAME";
			if (State.Clans.Any(cl => string.Equals(cl.Name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(cl.Tag, tag, StringComparison.OrdinalIgnoreCase)))
				return "ER_DUP_ENTRY";
			string err = Pay(p, Shared().Int("newClanDiamonds", 100), true);
			if (err != null) return err;
			ClanOf(p, false)?.Members.RemoveAll(m => m.Player == p.Id);
			State.Clans.Add(new Clan { Id = State.NextClanId++, Name = name, Tag = tag, Icon = (JsonObject)icon?.DeepClone() ?? new JsonObject(),
				Members = { new Member { Player = p.Id, Permissions = 10, Joined = DateTime.UtcNow } } });
			return null;
		}

		/// <summary>Joining is a request (permissions 0) that an admin accepts; a newer request replaces an older one.</summary>
		string JoinClan(Player p, int clanId)
		{
			if (ClanOf(p, true) != null) return "ALREADY_IN_CLAN";
			var cl = State.Clans.FirstOrDefault(x => x.Id == clanId);
			if (cl == null) return "NOT_FOUND";
			if (Accepted(cl).Count >= Catalog.ClanSize) return "CLAN_FULL";
			foreach (var other in State.Clans) other.Members.RemoveAll(m => m.Player == p.Id);
			cl.Members.Add(new Member { Player = p.Id, Permissions = 0, Joined = DateTime.UtcNow });
			return null;
		}

		/// <summary>The last member out closes the clan; when the last admin leaves, the longest-standing member becomes admin.</summary>
		string LeaveClan(Player p)
		{
			var cl = ClanOf(p, true);
			if (cl == null) return "NOT_IN_CLAN";
			cl.Members.RemoveAll(m => m.Player == p.Id);
			var left = Accepted(cl);
			if (left.Count == 0) State.Clans.Remove(cl);
			else if (!left.Any(m => m.Permissions >= 10)) left.OrderBy(m => m.Joined).First().Permissions = 10;
			return null;
		}

		/// <summary>Kick (permissions -1) or set another member's permissions; only an admin (10) of the same clan may.</summary>
		string SetMember(Player p, int playerId, int permissions)
		{
			var cl = ClanOf(p, true);
			if (cl == null) return "NOT_IN_CLAN";
			if (cl.Members.First(m => m.Player == p.Id).Permissions < 10) return "NO_PERMISSION";
			var target = cl.Members.FirstOrDefault(m => m.Player == playerId);
			if (target == null || playerId == p.Id) return "NOT_IN_CLAN";
			if (permissions < 0) { cl.Members.Remove(target); return null; }
			if (target.Permissions == 0 && permissions > 0 && Accepted(cl).Count >= Catalog.ClanSize) return "CLAN_FULL";
			target.Permissions = permissions;
			return null;
		}
	}
}
