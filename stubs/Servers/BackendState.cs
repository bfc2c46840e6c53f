// Stand-in for the game's HTTP backend: the data it keeps per player and world-wide, and its catalogue of cars, items and rules.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Servers
{
	/// <summary>Everything the backend remembers; written to the data file as JSON when one is given.</summary>
	public sealed class BackendState
	{
		// Player ids start above the ones the client gives offline bots (2 and up) and ghost rows (100 and up).
		public int NextPlayerId = 1001, NextScoreId = 1, NextClanId = 1, NextMessageId = 1, NextNewsId = 1, NextGameId = 1;
		public Dictionary<string, Player> Players = new Dictionary<string, Player>();
		public List<Score> Scores = new List<Score>();
		public List<Clan> Clans = new List<Clan>();
		public List<NewsItem> News = new List<NewsItem>();
		public Dictionary<string, Game> Games = new Dictionary<string, Game>();
		public Dictionary<int, Waiting> Queue = new Dictionary<int, Waiting>();
		public List<string> UsedReceipts = new List<string>();
		public byte[] SharedSave;
		public int AnalyticsEvents;
	}

	public sealed class Player
	{
		public int Id, Rank, LegendaryTrophies, Wins, Coins, Diamonds, Xp, LastGivenXp, FreeNameChanges, SaveVersion, DailyDone;
		public string Device, Username = "Player", Country = "", Facebook = "", Social = "", OneSignal = "";
		public DateTime Created, LastLogin;
		public bool GainedLevel;
		public JsonObject Profile = new JsonObject();
		public Dictionary<string, CarState> Cars = new Dictionary<string, CarState>();
		public List<Chest> Chests = new List<Chest>();
		public Interval Keys, FreeDisconnects, FreeDiamonds;
		public List<Message> Messages = new List<Message>();
		public List<string> Purchases = new List<string>(), Friends = new List<string>();
		public Dictionary<int, int> CareerStars = new Dictionary<int, int>();
		public byte[] Save;
		public string LockDeviceId() { return (string)Profile["lockDeviceId"] ?? ""; }
	}

	public sealed class CarState
	{
		public int[] Upgrades = new int[5];
		public bool[] Parts = new bool[5];
		public List<string> Skins = new List<string>();
		public bool Unlocked() { return Array.TrueForAll(Parts, p => p); }
	}

	/// <summary>A pending chest; its contents are drawn when it is claimed.</summary>
	public sealed class Chest { public string Source; public int Placement; public bool IsUpgraded; }

	public sealed class Message { public int Id, Amount; public string Type, Source, Text; }

	/// <summary>A value that grows by one every Seconds up to Max, plus Extra, or is unlimited until InfiniteEnds
	/// (the rule EconomyHelper.IntervalHelper reads back).</summary>
	public sealed class Interval
	{
		public int Last, Max, Seconds, Extra;
		public long Updated, InfiniteEnds;
		public Interval() { }
		public Interval(int last, int max, int seconds, long now) { Last = last; Max = max; Seconds = seconds; Updated = now; }
		public bool Infinite(long now) { return InfiniteEnds > now; }
		/// <summary>Folds the time passed into Last, keeping the part of an interval already run.</summary>
		public int Value(long now)
		{
			long steps = (now - Updated) / Math.Max(1, Seconds);
			if (Last + steps >= Max) { Last = Math.Max(Last, Max); Updated = now; }
			else { Last += (int)steps; Updated += steps * Math.Max(1, Seconds); }
			return Last + Extra;
		}
		public bool Use(long now)
		{
			if (Infinite(now)) return true;
			if (Value(now) <= 0) return false;
			if (Last > 0) Last--; else Extra--;
			return true;
		}
	}

	public sealed class Score { public int Id, PlayerId; public string Board, Car, Skin; public double Time; public JsonObject Metadata; }

	public sealed class Clan
	{
		public int Id;
		public string Name, Tag, Description = "";
		public JsonObject Icon = new JsonObject();
		public List<Member> Members = new List<Member>();
	}

	/// <summary>Permissions: 0 = join request, 3 = member, 10 = admin (the values the game's clan screens use).</summary>
	public sealed class Member { public int Player, Permissions; public DateTime Joined; }

	public sealed class NewsItem { public int Id; public string Subject, Content; public DateTime Time; }

	public sealed class Waiting { public string Car, Version, Game; public long Since; }

	public sealed class Game
	{
		public string Id, Room, Scene, Server;
		public List<int> Players = new List<int>();
		public List<Bot> Bots = new List<Bot>();
		public Dictionary<string, double> Times = new Dictionary<string, double>();
		public long FirstReport;
		public JsonObject Result;
	}

	public sealed class Bot { public int Id, Rank; public string Username, Car; public double Difficulty; }

	public sealed class CarDef
	{
		public string Name;
		public int RequiredLevel = 1, PartPrice = 50, UnlockXp = 100;
		public int[] Counts = { 5, 5, 5, 5, 5 };
		/// <summary>Skin id to price; rare skins cost diamonds (CarPaintController), the rest coins; price 0 is free.</summary>
		public Dictionary<string, int> Skins = new Dictionary<string, int>();
		public List<string> RareSkins = new List<string>();
	}

	public sealed class ItemDef { public int Price, Coins, Diamonds, Keys, KeyMinutes; public bool NonConsumable; }

	/// <summary>The backend's own rules; the values that the shared config holds are read from the config it serves
	/// (SharedConfig). Public so a test or the example can match its own cars and items.</summary>
	public sealed class Catalog
	{
		public string StartingCar = "2.Datsun";
		public List<CarDef> Cars = new List<CarDef> {
			new CarDef { Name = "1.Mini", Skins = { ["default"] = 0, ["red"] = 500, ["gold"] = 20 }, RareSkins = { "gold" } },
			new CarDef { Name = "2.Datsun", Skins = { ["default"] = 0, ["red"] = 500, ["gold"] = 20 }, RareSkins = { "gold" } },
			new CarDef { Name = "3.Buggy", RequiredLevel = 3, Skins = { ["default"] = 0, ["blue"] = 800 } },
		};
		public Dictionary<string, ItemDef> InappItems = new Dictionary<string, ItemDef> {
			["diamonds1"] = new ItemDef { Diamonds = 100 },
			["bundlepack1"] = new ItemDef { Coins = 5000, Diamonds = 50, NonConsumable = true },
		};
		// CarUpgradeManager.Settings defaults: the price rule's inputs.
		public float[] UpgradePriceMultipliers = { 2.5f, 1.25f, 0.75f, 1f, 0.5f };
		public int UpgradeStartPrice = 200, UpgradeMaxPrice = 30000, UpgradePriceRounder = 100;
		public int StartCoins = 1000, StartDiamonds = 20, StartFreeNameChanges = 1;
		public int ClanSize = 50;
		public int MaxDeltaRank = 30, MatchSize = 4, MatchWaitSeconds = 6, GameEndWaitSeconds = 60;
		public string Region = "us";
		public string MinVersion = ""; // clients older than this get OLD_VERSION; empty: no minimum
	}
}
