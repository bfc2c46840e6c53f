/*
 * Turns the pending reward chests listed in EconomyHelper.LatestResponse's "chests" array into
 * PrizeChest objects. HasChest and ContainsChest only scan that array for an entry whose "source"
 * is one of the given strings. LoadChest also parses the first match into Chest, removes it from
 * the array and calls EconomyHelper.Save. ClaimChest sends the loaded Chest's source and upgrade
 * flags through EconomyHelper.ClaimChest and, on success, loads a chest of the same source again.
 * LoadChest must therefore have set Chest before ClaimChest is called. Failures are reported as a
 * title and a message through the onError callback given to the constructor.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System;

public class ChestHelper 
{
    /// <summary>
    /// Source strings compared with each chest entry's "source" field.
    /// </summary>
    public static readonly string DailyChallengeChest = "dailychallenge";
    public static readonly string CareerChest = "career_sack";
    public static readonly string MatchmakingChest = "matchmaking";
    public static readonly string LevelUpChest = "levelUp";
    public static readonly string LeageUpChest = "leagueUp";

    /// <summary>
    /// Sources checked together after a race; the literal "career_chest" sits beside the named
    /// constants.
    /// </summary>
    public static readonly string[] AfterRaceChests = new string[]{DailyChallengeChest,"career_chest",CareerChest,MatchmakingChest };
    public static readonly string[] BonusChests = new string[]{ "bonus" };
    public PrizeChest Chest { get; private set; }
    /// <summary>
    /// Receives a title and a message; ClaimChest is the only caller here.
    /// </summary>
    private Action<string, string> onError;

    public ChestHelper(Action<string,string> onError)
    {
        this.onError = onError;
    }

    public static void RandomBonusChest()
    {
        // The roll only happens when no bonus-sourced chest is pending. Random.Range with int
        // bounds excludes the upper bound, so roll is 0, 1 or 2, and a bonus chest is requested
        // one time in three.
        if (!HasChest(BonusChests))
        {
            int roll = UnityEngine.Random.Range(0, 3);
            if (roll == 1)
            {
                EconomyHelper.BonusChest(null);
            }
        }
    }

    public static bool HasChest(params string[] types)
    {
        List<string> typeList = new List<string>(types);
        SimpleJson.JsonArray array = EconomyHelper.LatestResponse.GetArray("chests");
        for (int i = 0; i < array.Count; i++)
        {
            SimpleJson.JsonObject json = (SimpleJson.JsonObject)array[i];
            // Stops at the first entry whose source is among types.
            if (typeList.Contains(json.GetString("source", string.Empty)))
            {
                return true;
            }
        }
        return false;
    }

    public bool LoadChest(params string[] types)
    {
        List<string> typeList = new List<string>(types);
        Debug.Log("LoadChest: " + string.Join(",", types));
        SimpleJson.JsonArray array = EconomyHelper.LatestResponse.GetArray("chests");
        for (int i = 0; i < array.Count; i++)
        {
            SimpleJson.JsonObject json = (SimpleJson.JsonObject)array[i];
            if (typeList.Contains(json.GetString("source", string.Empty)))
            {
                // Takes the first match in array order. The entry is removed from the cached array
                // before saving, so a later LoadChest call moves on to the next matching entry.
                Chest = GetChestFromJSON(json);
                array.RemoveAt(i);
                EconomyHelper.Save();
                return true;
            }
        }
        // With no match, Chest is cleared, so a failed reload in ClaimChest leaves Chest null.
        Chest = null;
        return false;
    }

    public void ClaimChest(Action callback)
    {
        // Chest must already be loaded; a null Chest throws here, before any request is sent.
        EconomyHelper.ClaimChest(Chest.chestSource, Chest.isUpgraded, Chest.isVideoUpgrade, delegate(Backend.JsonResponse result)
        {
            if (!result.success)
            {
                Debug.LogError(result.message);
                // On a server failure the raw message is logged, the user gets a generic message,
                // and callback is not run.
                onError.Invoke("Error!", "Server connetion failed.");
            }
            else if (!LoadChest(new string[] { Chest.chestSource }))
            {
                // The request succeeded but the latest response holds no chest of the same source.
                // Chest is now null and callback is skipped.
                onError.Invoke("Error!", "Chest could not be loaded at this time. Chest rewards will be added to your next chest. A stable internet connection is required for SkidStorm.");
            }
            else
            {
                callback.Invoke();
            }
        });
    }

    private PrizeChest GetChestFromJSON(SimpleJson.JsonObject chestData)
    {
        PrizeChest chest = new PrizeChest();
        // Placement defaults to 3 when absent, and 3 maps to WOOD. Any other value becomes
        // ChestType value 2 - placement: placement 0 gives 2, placement 1 gives 1, placement 2
        // gives 0.
        int placementType = chestData.GetInt("placement", 3);
        if (placementType == 3)
        {
            chest.type = ChestType.WOOD;
        }
        else
        {
            chest.type = (ChestType)(2 - placementType);
        }
        
        chest.isUpgraded = chestData.GetBool("isUpgraded",false);
        chest.chestSource = chestData.GetString("source", string.Empty);

        // A leagueUp source overrides the type chosen from placement.
        if (chest.chestSource == LeageUpChest)
        {
            chest.type = ChestType.SPECIAL;
        }
        
        int gold = chestData.GetInt("coins", 0);
        int premium = chestData.GetInt("diamonds", 0);

        // Currency items are only added for positive amounts.
        if (gold > 0)
        {
            chest.chestItems.Add(new ChestItem(ChestItemType.GOLD, gold, string.Empty, false, false, 0));
        }

        if (premium > 0)
        {
            chest.chestItems.Add(new ChestItem(ChestItemType.PREMIUM, premium, string.Empty, false, false, 0));
        }

        SimpleJson.JsonArray skins = chestData.GetArray("skins");
        for (int i = 0; i < skins.Count; i++)
        {
            SimpleJson.JsonObject skinObj = (SimpleJson.JsonObject)skins[i];
            string carName = skinObj.GetString("car", CarManager.startingCar);
            string skinId = skinObj.GetString("skin",string.Empty);
            bool isDuplicate = skinObj.GetBool("isDuplicate", false);
            // The skin index comes from the car's own lookup. A missing "car" falls back to
            // CarManager.startingCar.
            int skin = CarManager.Instance.FindCar(carName).GetSkinId(skinId);
            // isNew is the inverse of isDuplicate, and ChestItem keeps the "coins" value only for
            // duplicates.
            ChestItem item = new ChestItem(ChestItemType.SKIN, skin, carName, !isDuplicate, false, skinObj.GetInt("coins", 0));
            chest.chestItems.Add(item);
            // Each duplicate is followed by a GOLD item worth its duplicateValue. For example, a
            // duplicate skin with coins 50 yields the SKIN item and then GOLD 50.
            if (isDuplicate)
            {
                chest.chestItems.Add(new ChestItem(ChestItemType.GOLD, item.duplicateValue, string.Empty, false, false, 0));
            }
        }

        SimpleJson.JsonArray parts = chestData.GetArray("parts");
        for (int i = 0; i < parts.Count; i++)
        {
            SimpleJson.JsonObject partObj = (SimpleJson.JsonObject)parts[i];
            string carName = partObj.GetString("car", CarManager.startingCar);
            int part = partObj.GetInt("part", 0);
            bool isDuplicate = partObj.GetBool("isDuplicate", false);
            bool carUnlocked = partObj.GetBool("carUnlocked", false);
            // Parts follow the same duplicate rule as skins and also carry the carUnlocked flag.
            ChestItem item = new ChestItem(ChestItemType.PART, part, carName, !isDuplicate, carUnlocked, partObj.GetInt("coins", 0));
            chest.chestItems.Add(item);
            if (isDuplicate)
            {
                chest.chestItems.Add(new ChestItem(ChestItemType.GOLD, item.duplicateValue, string.Empty, false, false, 0));
            }
        }
        return chest;
    }

    public PrizeChest LoadDEBUGChest()
    {
        // Builds a fixed sample chest without touching Chest or the economy data. It holds 100
        // gold, 1 premium, and a duplicate part 0 for the starting car worth 123. A GOLD 123 item
        // follows, read back from that part's duplicateValue.
        PrizeChest chest = new PrizeChest();
        chest.type = ChestType.GOLD;
        chest.isUpgraded = true;
        chest.chestSource = "debug";
        int gold = 100;
        int premium = 1;
        if (gold > 0)
        {
            chest.chestItems.Add(new ChestItem(ChestItemType.GOLD, gold, string.Empty, false, false, 0));
        }

        if (premium > 0)
        {
            chest.chestItems.Add(new ChestItem(ChestItemType.PREMIUM, premium, string.Empty, false, false, 0));
        }

        chest.chestItems.Add(new ChestItem(ChestItemType.PART, 0, CarManager.startingCar, false, false, 123));

        if (gold > 0)
        {
            chest.chestItems.Add(new ChestItem(ChestItemType.GOLD, chest.chestItems.Last().duplicateValue, string.Empty, false, false, 0));
        }

        return chest;
    }

    public static bool ContainsChest(params string[] types)
	{
		// Same scan as HasChest, but matches with LINQ Contains directly on the types array.
		SimpleJson.JsonArray array = EconomyHelper.LatestResponse.GetArray("chests");
		for (int i = 0; i < array.Count; i++)
		{
			SimpleJson.JsonObject chestObj = (SimpleJson.JsonObject)array[i];
			if (types.Contains(chestObj.GetString("source", string.Empty)))
			{
				return true;
			}
		}
		return false;
	}
}
