// Stand-in for the game's HTTP backend: league matchmaking (/matchmaking) and race results with rank changes (/game/end).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Servers
{
	public sealed partial class BackendServer
	{
		/// <summary>The league by the shared "leagueLimits" (LeagueManager); without them every rank is in the first.</summary>
		int League(int rank)
		{
			var limits = Shared().Ints("leagueLimits");
			int league = 0;
			for (int i = 0; i < limits.Count; i++) if (rank >= limits[i]) league = i;
			return league;
		}

		/// <summary>The tracks raced in a league: the shared "leagueLevels<i>" of it, or of the highest league below that has them.</summary>
		List<string> Tracks(int league)
		{
			var shared = Shared();
			for (int i = league; i > 0; i--) if (shared.Strings("leagueLevels" + i).Count > 0) return shared.Strings("leagueLevels" + i);
			return shared.Strings("leagueLevels0");
		}

		/// <summary>Players of the same version wait together; a match forms when MatchSize wait or the first has waited
		/// MatchWaitSeconds, and bots fill the free places.</summary>
		JsonObject Matchmaking(Call c)
		{
			Player p = c.P;
			if (!State.Queue.TryGetValue(p.Id, out Waiting w) || w.Game == null)
			{
				// A race left without a result counts as not finished (the client's leaving penalty, Race.OnDestroy).
				foreach (var left in State.Games.Values.Where(g => g.Result == null && g.Players.Contains(p.Id) && !g.Times.ContainsKey("p" + p.Id)).ToList())
				{
					left.Times["p" + p.Id] = 0;
					if (left.FirstReport == 0) left.FirstReport = c.Now;
					TryFinish(left, c.Now);
				}
				if (w == null) State.Queue[p.Id] = w = new Waiting { Since = c.Now };
				w.Car = Str(c.Args?["playerInfo"] as JsonObject, "car") ?? Catalog.StartingCar;
				w.Version = Str(c.Args, "version") ?? "";
				var group = State.Queue.Where(x => x.Value.Game == null && x.Value.Version == w.Version).OrderBy(x => x.Value.Since).Take(Catalog.MatchSize).ToList();
				if (group.Count >= Catalog.MatchSize || c.Now - group[0].Value.Since >= Catalog.MatchWaitSeconds)
					NewGame(group.Select(x => x.Key).ToList(), group[0].Value.Car, c.Now);
			}
			if (w.Game == null) return Ok(new JsonObject { ["match"] = new JsonObject { ["isReady"] = false } });
			State.Queue.Remove(p.Id);
			var game = State.Games[w.Game];
			return Ok(new JsonObject { ["match"] = new JsonObject {
				["isReady"] = true, ["server"] = game.Server, ["room"] = game.Room, ["gameId"] = game.Id, ["scene"] = game.Scene,
				["playerList"] = Arr(game.Players.Select(id => ById(id).Device)),
				["playerInfo"] = new JsonArray(game.Bots.Select(b => (JsonNode)new JsonObject {
					["id"] = b.Id, ["username"] = b.Username, ["rank"] = b.Rank, ["car"] = b.Car, ["difficulty"] = b.Difficulty }).ToArray()),
			} });
		}

		void NewGame(List<int> players, string car, long now)
		{
			int n = State.NextGameId++, rank = (int)players.Average(id => ById(id).Rank);
			var tracks = Tracks(League(rank));
			var game = new Game { Id = "game" + n, Room = (100000 + n).ToString(), Scene = tracks[rnd.Next(tracks.Count)], Server = Catalog.Region, Players = players };
			int carIndex = Math.Max(0, Catalog.Cars.FindIndex(d => d.Name == car));
			for (int i = 1; i <= Catalog.MatchSize - players.Count; i++)
				game.Bots.Add(new Bot {
					Id = -10 * i, Username = "Racer" + rnd.Next(100, 1000), Rank = Math.Max(0, rank + rnd.Next(-50, 51)),
					Car = Catalog.Cars[Math.Clamp(carIndex + rnd.Next(-1, 2), 0, Catalog.Cars.Count - 1)].Name, Difficulty = Math.Round(0.5 + 0.1 * League(rank), 2),
				});
			State.Games[game.Id] = game;
			foreach (int id in players) State.Queue[id].Game = game.Id;
		}

		/// <summary>Each racer posts its time (the master also its bots'); the result is the same for all once every player
		/// has posted, or GameEndWaitSeconds after the first did.</summary>
		JsonObject GameEnd(Call c)
		{
			if (!State.Games.TryGetValue(Str(c.Args, "game_id") ?? "", out Game game) || !game.Players.Contains(c.P.Id)) return Error("UNKNOWN_GAME");
			if (game.Result == null)
			{
				if (!game.Times.ContainsKey("p" + c.P.Id)) game.Times["p" + c.P.Id] = Num(c.Args["score"]);
				if (c.Args["bot_times"] is JsonObject bots)
					foreach (var kv in bots)
						if (game.Bots.Any(b => b.Id.ToString() == kv.Key) && !game.Times.ContainsKey("b" + kv.Key)) game.Times["b" + kv.Key] = Num(kv.Value);
				if (game.FirstReport == 0) game.FirstReport = c.Now;
				TryFinish(game, c.Now);
			}
			return Ok(new JsonObject { ["players"] = game.Result?.DeepClone() ?? new JsonObject { ["status"] = "waiting", ["data"] = new JsonArray() } });
		}

		/// <summary>Finishing order by time, those without a time last. Rank change: +MaxDeltaRank for the winner down to
		/// -MaxDeltaRank for the last; not finishing costs the shared matchmakingPenalty unless a free disconnect is left or the league is
		/// 0 or 1 (Race.OnDestroy's rule). Rank never drops below 0; each finisher gets a chest by place and XP.</summary>
		void TryFinish(Game game, long now)
		{
			if (!game.Players.All(id => game.Times.ContainsKey("p" + id)) && now - game.FirstReport < Catalog.GameEndWaitSeconds) return;
			var racers = game.Players.Select(id => new { Key = "p" + id, Player = ById(id), Bot = (Bot)null })
				.Concat(game.Bots.Select(b => new { Key = "b" + b.Id, Player = (Player)null, Bot = b }))
				.Select(r => new { r.Player, r.Bot, Time = game.Times.TryGetValue(r.Key, out double t) ? t : 0 })
				.OrderBy(r => r.Time > 0 ? 0 : 1).ThenBy(r => r.Time).ToList();
			int penalty = Shared().Int("matchmakingPenalty", -30), legends = Shared().Ints("leagueLimits").Count - 1;
			var data = new JsonArray();
			for (int i = 0; i < racers.Count; i++)
			{
				var r = racers[i];
				int delta = (int)Math.Round(Catalog.MaxDeltaRank * (racers.Count - 1 - 2.0 * i) / Math.Max(1, racers.Count - 1));
				int oldRank = r.Player?.Rank ?? r.Bot.Rank;
				if (r.Time <= 0) delta = r.Player != null && (League(oldRank) <= 1 || r.Player.FreeDisconnects.Use(now)) ? 0 : penalty;
				var row = new JsonObject { ["deltaRank"] = delta, ["time"] = r.Time, ["seconds"] = (int)r.Time, ["rank"] = oldRank };
				if (r.Player != null)
				{
					var p = r.Player;
					p.Rank = Math.Max(0, oldRank + delta);
					if (delta > 0 && League(oldRank) == legends) p.LegendaryTrophies += delta;
					if (League(p.Rank) > League(oldRank)) p.Chests.Add(new Chest { Source = "leagueUp", Placement = 0 });
					if (r.Time > 0)
					{
						if (i == 0) p.Wins++;
						p.Chests.Add(new Chest { Source = "matchmaking", Placement = Math.Min(i, 3) });
						GiveXp(p, 10 * (racers.Count - i));
					}
					row["device"] = p.Device; row["id"] = p.Id; row["username"] = p.Username; row["clanTag"] = ClanOf(p, true)?.Tag ?? "";
				}
				else { row["id"] = r.Bot.Id; row["username"] = r.Bot.Username; row["clanTag"] = ""; }
				data.Add(row);
			}
			game.Result = new JsonObject { ["status"] = "done", ["data"] = data };
		}
	}
}
