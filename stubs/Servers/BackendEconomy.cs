// Stand-in for the game's HTTP backend: login, the economy (/economy/purchase and its actions), chests, XP, career and the daily challenge.
using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Servers
{
	public sealed partial class BackendServer
	{
		Player NewPlayer(string device, long now)
		{
			var p = new Player {
				Id = State.NextPlayerId++, Device = device, Created = DateTime.UtcNow, LastLogin = DateTime.UtcNow,
				Coins = Catalog.StartCoins, Diamonds = Catalog.StartDiamonds, FreeNameChanges = Catalog.StartFreeNameChanges,
				Keys = new Interval(1, 3, 4 * 3600, now), FreeDisconnects = new Interval(1, 1, 24 * 3600, now), FreeDiamonds = new Interval(3, 3, 8 * 3600, now),
			};
			Car(p, Catalog.StartingCar).Parts = new[] { true, true, true, true, true };
			State.Players[device] = p;
			return p;
		}

		JsonObject Login(Call c)
		{
			c.P.LastLogin = DateTime.UtcNow;
			var player = PublicProfile(c.P);
			player["serverTime"] = c.Now;
			player["economy"] = Economy(c.P, c.Now);
			return Ok(new JsonObject { ["player"] = player });
		}

		CarState Car(Player p, string name)
		{
			if (!p.Cars.TryGetValue(name, out CarState car)) p.Cars[name] = car = new CarState();
			return car;
		}

		CarDef Def(string name) { return Catalog.Cars.Find(d => d.Name == name); }

		/// <summary>The price rule: CarUpgradeManager.Settings' start price times the slot's multiplier, times the car's place
		/// in the catalogue and the upgrade's number, rounded to priceRounder and capped at maxPrice.</summary>
		int UpgradePrice(CarDef def, int slot, int count)
		{
			double raw = Catalog.UpgradeStartPrice * Catalog.UpgradePriceMultipliers[slot] * (Catalog.Cars.IndexOf(def) + 1) * (count + 1);
			int rounder = Math.Max(1, Catalog.UpgradePriceRounder);
			return Math.Min(Catalog.UpgradeMaxPrice, Math.Max(rounder, (int)Math.Round(raw / rounder) * rounder));
		}

		/// <summary>XP needed to go from a level to the next one.</summary>
		static int LevelXp(int level) { return 100 * level; }

		static int Level(int total, out int current)
		{
			int level = 1;
			while (total >= LevelXp(level)) { total -= LevelXp(level); level++; }
			current = total;
			return level;
		}

		void GiveXp(Player p, int xp)
		{
			if (xp <= 0) return;
			int before = Level(p.Xp, out _);
			p.Xp += xp;
			p.LastGivenXp = xp;
			int after = Level(p.Xp, out _);
			p.GainedLevel = after > before;
			for (int l = before; l < after; l++) p.Chests.Add(new Chest { Source = "levelUp", Placement = 1 });
		}

		JsonObject XpJson(Player p)
		{
			int level = Level(p.Xp, out int current);
			return new JsonObject {
				["currentXP"] = current, ["level"] = level, ["requiredXP"] = LevelXp(level), ["progress"] = (double)current / LevelXp(level),
				["totalXP"] = p.Xp, ["lastGivenXP"] = p.LastGivenXp, ["gainedLevel"] = p.GainedLevel,
			};
		}

		static JsonObject IntervalJson(Interval v, long now)
		{
			v.Value(now);
			bool infinite = v.Infinite(now);
			return new JsonObject {
				["timeSpent"] = now - v.Updated, ["lastValue"] = v.Last, ["maxValue"] = v.Max, ["intervalSeconds"] = v.Seconds, ["extraValue"] = v.Extra,
				["infiniteValue"] = infinite, ["infiniteValueEnds"] = infinite ? v.InfiniteEnds * 1000 : 0, ["infiniteTimeLeft"] = Math.Max(0, v.InfiniteEnds - now),
			};
		}

		/// <summary>The economy object the game reads (CurrencyManager, ExperienceManager, CarManager, CarUpgradeManager,
		/// ChestHelper, EconomyHelper, PopupController, InappItemHelper); an opened chest is listed first.</summary>
		JsonObject Economy(Player p, long now, JsonObject opened = null)
		{
			var cars = new JsonObject();
			foreach (var def in Catalog.Cars)
			{
				var car = Car(p, def.Name);
				cars[def.Name] = new JsonObject {
					["upgrades"] = Arr(car.Upgrades), ["parts"] = Arr(car.Parts), ["skins"] = Arr(car.Skins),
					["upgradePrices"] = Arr(Enumerable.Range(0, 5).Select(slot => UpgradePrice(def, slot, car.Upgrades[slot]))),
					["skinPrices"] = new JsonObject(def.Skins.Select(s => new System.Collections.Generic.KeyValuePair<string, JsonNode>(s.Key, s.Value))),
				};
			}
			var chests = new JsonArray();
			if (opened != null) chests.Add(opened);
			foreach (var ch in p.Chests) chests.Add(new JsonObject { ["source"] = ch.Source, ["placement"] = ch.Placement, ["isUpgraded"] = ch.IsUpgraded });
			var messages = new JsonArray();
			foreach (var m in p.Messages) messages.Add(new JsonObject { ["id"] = m.Id, ["type"] = m.Type, ["amount"] = m.Amount, ["source"] = m.Source, ["message"] = m.Text });
			return new JsonObject {
				["coins"] = p.Coins, ["diamonds"] = p.Diamonds, ["xp"] = XpJson(p), ["cars"] = cars, ["chests"] = chests,
				["chestBoost"] = IntervalJson(p.Keys, now), ["freeDisconnects"] = IntervalJson(p.FreeDisconnects, now), ["freeDiamonds"] = IntervalJson(p.FreeDiamonds, now),
				["messages"] = messages, ["purchases"] = Arr(p.Purchases), ["freeNameChanges"] = p.FreeNameChanges,
				["dailyChallengeCompleted"] = p.DailyDone == ChallengeId(p, now),
			};
		}

		static string Pay(Player p, int price, bool diamonds)
		{
			if (diamonds) { if (p.Diamonds < price) return "NOT_ENOUGH_DIAMONDS"; p.Diamonds -= price; }
			else { if (p.Coins < price) return "NOT_ENOUGH_COINS"; p.Coins -= price; }
			return null;
		}

		static void Credit(Player p, ItemDef item, long now)
		{
			p.Coins += item.Coins;
			p.Diamonds += item.Diamonds;
			p.Keys.Value(now);
			p.Keys.Extra += item.Keys;
			if (item.KeyMinutes > 0) p.Keys.InfiniteEnds = Math.Max(now, p.Keys.InfiniteEnds) + item.KeyMinutes * 60;
		}

		JsonObject Purchase(Call c)
		{
			Player p = c.P;
			JsonObject a = c.Args, opened = null;
			string err = null, type = Str(a, "type");
			switch (Str(a, "action"))
			{
				case "conversion":
					ItemDef conv = Conversion(type);
					if (conv == null) err = "UNKNOWN_ITEM";
					else if ((err = Pay(p, conv.Price, true)) == null) Credit(p, conv, c.Now);
					break;
				case "inapp":
					string item = Str(a, "item"), receipt = Str(a, "receipt") ?? "";
					if (!Catalog.InappItems.TryGetValue(item ?? "", out ItemDef bought)) err = "UNKNOWN_ITEM";
					else if (!ValidReceipts.Contains(receipt) || State.UsedReceipts.Contains(receipt)) err = "INVALID_RECEIPT";
					else if (bought.NonConsumable && p.Purchases.Contains(item)) err = "ALREADY_PURCHASED";
					else { State.UsedReceipts.Add(receipt); Credit(p, bought, c.Now); p.Purchases.Add(item); }
					break;
				case "skin": err = BuySkin(p, Str(a, "car"), type); break;
				case "upgrade": err = Upgrade(p, Str(a, "car"), Int(a, "type")); break;
				case "unlock": err = Unlock(p, Str(a, "car"), Int(a, "type")); break;
				case "chest": err = type == "claim" ? ClaimChest(p, a, c.Now, out opened) : "UNKNOWN_ACTION"; break;
				case "dailychallenge": err = CompleteChallenge(p, Num(a["time"]), c.Now); break;
				case "freeDiamonds":
					if (!p.FreeDiamonds.Use(c.Now)) err = "NO_FREE_DIAMONDS";
					else p.Diamonds += Shared().Int("videoReward", 0);
					break;
				case "bonusChest":
					if (p.Chests.Exists(x => x.Source == "bonus")) err = "HAS_BONUS_CHEST";
					else p.Chests.Add(new Chest { Source = "bonus", Placement = 2 });
					break;
				default: err = "UNKNOWN_ACTION"; break;
			}
			return err != null ? Error(err) : Ok(new JsonObject { ["economy"] = Economy(p, c.Now, opened) });
		}

		/// <summary>A diamond conversion from the shop: the shared "<id>_price" and "<id>_reward" (InappHelper's defaults 0 and
		/// 100; the timed key's minutes KeyIAPHelper's 60).</summary>
		ItemDef Conversion(string id)
		{
			var shared = Shared();
			int price = shared.Int(id + "_price", 0), reward = shared.Int(id + "_reward", id == "keyConversionTimed" ? 60 : 100);
			switch (id)
			{
				case "coinConversion": return new ItemDef { Price = price, Coins = reward };
				case "keyConversion": return new ItemDef { Price = price, Keys = reward };
				case "keyConversionTimed": return new ItemDef { Price = price, KeyMinutes = reward };
			}
			return null;
		}

		string BuySkin(Player p, string carName, string skin)
		{
			var def = Def(carName);
			if (def == null) return "UNKNOWN_CAR";
			if (!def.Skins.TryGetValue(skin ?? "", out int price)) return "UNKNOWN_SKIN";
			var car = Car(p, carName);
			if (price <= 0 || car.Skins.Contains(skin)) return "ALREADY_OWNED";
			if (!car.Unlocked()) return "CAR_LOCKED";
			string err = Pay(p, price, def.RareSkins.Contains(skin));
			if (err == null) car.Skins.Add(skin);
			return err;
		}

		string Upgrade(Player p, string carName, int slot)
		{
			var def = Def(carName);
			if (def == null) return "UNKNOWN_CAR";
			var car = Car(p, carName);
			if (!car.Unlocked()) return "CAR_LOCKED";
			if (slot < 0 || slot > 4) return "UNKNOWN_UPGRADE";
			if (car.Upgrades[slot] >= def.Counts[slot]) return "MAX_UPGRADE";
			int price = UpgradePrice(def, slot, car.Upgrades[slot]);
			string err = Pay(p, price, false);
			if (err != null) return err;
			car.Upgrades[slot]++;
			GiveXp(p, (int)(price * Shared().Float("upgradeExperiencePerGold", 1f)));
			return null;
		}

		/// <summary>A part costs the car's part price in diamonds (the part popup's currency) and gives its unlock XP.</summary>
		string Unlock(Player p, string carName, int part)
		{
			var def = Def(carName);
			if (def == null) return "UNKNOWN_CAR";
			if (Level(p.Xp, out _) < def.RequiredLevel) return "LEVEL_TOO_LOW";
			if (part < 0 || part > 4) return "UNKNOWN_PART";
			var car = Car(p, carName);
			if (car.Parts[part]) return "ALREADY_OWNED";
			string err = Pay(p, def.PartPrice, true);
			if (err != null) return err;
			car.Parts[part] = true;
			GiveXp(p, def.UnlockXp);
			return null;
		}

		/// <summary>Upgrading a chest that was not awarded upgraded costs a key, unless a video paid for it.</summary>
		string ClaimChest(Player p, JsonObject a, long now, out JsonObject opened)
		{
			opened = null;
			string source = Str(a, "chestType");
			int i = p.Chests.FindIndex(x => x.Source == source);
			if (i < 0) return "NO_CHEST";
			var chest = p.Chests[i];
			bool upgrade = Bool(a, "isUpgraded") && !chest.IsUpgraded;
			if (upgrade && !Bool(a, "isVideoUpgrade") && !p.Keys.Use(now)) return "NO_KEYS";
			p.Chests.RemoveAt(i);
			chest.IsUpgraded |= upgrade;
			opened = Open(p, chest);
			return null;
		}

		/// <summary>Draws a chest's contents and adds them to the economy: coins and diamonds by placement, parts of cars the
		/// player's level allows (a duplicate turns into coins), a skin when upgraded.</summary>
		JsonObject Open(Player p, Chest chest)
		{
			int tier = 3 - Math.Clamp(chest.Placement, 0, 3), mult = chest.IsUpgraded ? 2 : 1;
			if (chest.Source == "leagueUp") tier = 4;
			int coins = (50 + 50 * tier) * mult, diamonds = chest.IsUpgraded ? tier + 1 : 0;
			int level = Level(p.Xp, out _);
			var parts = new JsonArray();
			for (int n = 0; n < mult; n++)
			{
				var def = Catalog.Cars.FirstOrDefault(d => d.RequiredLevel <= level && !Car(p, d.Name).Unlocked());
				if (def == null)
				{
					coins += 100;
					parts.Add(new JsonObject { ["car"] = Catalog.StartingCar, ["part"] = rnd.Next(5), ["isDuplicate"] = true, ["carUnlocked"] = true, ["coins"] = 100 });
					continue;
				}
				var car = Car(p, def.Name);
				var missing = Enumerable.Range(0, 5).Where(k => !car.Parts[k]).ToList();
				int part = missing[rnd.Next(missing.Count)];
				car.Parts[part] = true;
				parts.Add(new JsonObject { ["car"] = def.Name, ["part"] = part, ["isDuplicate"] = false, ["carUnlocked"] = car.Unlocked(), ["coins"] = 0 });
			}
			var skins = new JsonArray();
			if (chest.IsUpgraded)
			{
				var choice = Catalog.Cars.Where(d => Car(p, d.Name).Unlocked())
					.SelectMany(d => d.Skins.Where(s => s.Value > 0 && !Car(p, d.Name).Skins.Contains(s.Key)).Select(s => new { d.Name, Skin = s.Key })).ToList();
				if (choice.Count > 0)
				{
					var pick = choice[rnd.Next(choice.Count)];
					Car(p, pick.Name).Skins.Add(pick.Skin);
					skins.Add(new JsonObject { ["car"] = pick.Name, ["skin"] = pick.Skin, ["isDuplicate"] = false, ["coins"] = 0 });
				}
			}
			p.Coins += coins;
			p.Diamonds += diamonds;
			return new JsonObject {
				["source"] = chest.Source, ["placement"] = chest.Placement, ["isUpgraded"] = chest.IsUpgraded,
				["coins"] = coins, ["diamonds"] = diamonds, ["skins"] = skins, ["parts"] = parts,
			};
		}

		JsonObject TestChest(Call c)
		{
			c.P.Chests.Add(new Chest { Source = "matchmaking", Placement = Math.Clamp(Int(c.Args, "placement"), 0, 3), IsUpgraded = Bool(c.Args, "isUpgraded") });
			return Ok();
		}

		/// <summary>Career stars (1-3 plus crowns): coins and XP every time, a chest when the track's best improves.</summary>
		JsonObject CareerFinish(Call c)
		{
			int track = Int(c.Args, "track"), stars = Int(c.Args, "stars");
			if (stars < 1 || stars > 6) return Error("INVALID_STARS");
			c.P.CareerStars.TryGetValue(track, out int best);
			c.P.Coins += 25 * stars;
			GiveXp(c.P, 10 * stars);
			if (stars > best)
			{
				c.P.CareerStars[track] = stars;
				c.P.Chests.Add(new Chest { Source = "career_sack", Placement = 3 - Math.Min(stars, 3) });
			}
			return Ok();
		}

		/// <summary>The rank tier, by the shared "dailyChallengeLimits" (DailyChallengeHelper).</summary>
		int Tier(Player p)
		{
			var limits = Shared().Ints("dailyChallengeLimits");
			int tier = 0;
			for (int i = 1; i < limits.Count; i++) if (p.Rank >= limits[i]) tier = i;
			return tier;
		}

		int ChallengeId(Player p, long now) { return (int)(now / 86400) * 10 + Tier(p); }

		/// <summary>One challenge per UTC day and rank tier: car, track (of the player's league) and laps follow the day; stats and target the tier.</summary>
		JsonObject Challenge(Player p, long now)
		{
			long day = now / 86400;
			int tier = Tier(p), laps = 2 + (int)(day % 2);
			var tracks = Tracks(League(p.Rank));
			var stats = new byte[32];
			for (int i = 0; i < 8; i++) BitConverter.GetBytes(0.5f + 0.1f * tier).CopyTo(stats, i * 4); // CarProperties.Values.Serialize layout
			return new JsonObject {
				["id"] = ChallengeId(p, now),
				["car"] = new JsonObject { ["car"] = Catalog.Cars[(int)((day + tier) % Catalog.Cars.Count)].Name, ["upgrades"] = Convert.ToBase64String(stats) },
				["track"] = tracks[(int)(day % tracks.Count)],
				["timetarget"] = ChallengeTarget(p, now), ["laps"] = laps,
				["isCompleted"] = p.DailyDone == ChallengeId(p, now), ["timeleft"] = (day + 1) * 86400 - now,
			};
		}

		double ChallengeTarget(Player p, long now) { return (2 + now / 86400 % 2) * 40.0 * (1 - 0.05 * Tier(p)); }

		string CompleteChallenge(Player p, double time, long now)
		{
			if (p.DailyDone == ChallengeId(p, now)) return "ALREADY_COMPLETED";
			if (time <= 0 || time > ChallengeTarget(p, now)) return "TARGET_NOT_REACHED";
			p.DailyDone = ChallengeId(p, now);
			p.Chests.Add(new Chest { Source = "dailychallenge", Placement = 0 });
			GiveXp(p, 50);
			return null;
		}
	}
}
