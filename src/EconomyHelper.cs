/*
 * Holds the player's economy JSON as returned by the backend, caches it in PlayerPrefs, and sends
 * every economy action to the server. Each action method builds a JsonObject with an "action"
 * field and puts localized popup text into shared static fields. It then calls Purchase, which
 * shows the wait popup, sends the request through Backend, stamps the returned economy object with
 * the local time and assigns it to LatestResponse. Assigning that property saves the data, checks
 * for a level gain, checks popup messages and raises OnEconomyChanged. The IntervalHelper getters
 * rebuild their timers from the cached JSON on every call, using the stored timestamp to account
 * for how long the cache has aged.
 */
using UnityEngine;
using System.Text;
using System.Linq;
using SimpleJson;
using System;

public static class EconomyHelper
{
	/// <summary>
	/// Written by each action method just before it calls Purchase or Refresh, which read them.
	/// Calls made before an earlier one returns overwrite the text.
	/// </summary>
	static string popupHeader = string.Empty;
	static string popupContent = string.Empty;

	private static JsonObject CachedResponse;
	public static event Action OnEconomyChanged;
	public static event Action OnGainedLevel;
	/// <summary>
	/// Loads lazily on first read; with nothing saved, the "{ }" default gives an empty object.
	/// </summary>
	public static JsonObject LatestResponse
	{
		get
		{
			if (CachedResponse == null)
			{
				var ss = PlayerPrefs.GetString("economyCache", "{ }");
				CachedResponse = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(ss);
			}
			return CachedResponse;
		}
		// The cache is replaced and saved first, so reads through LatestResponse by the level
		// check, popup messages and OnEconomyChanged handlers already get the new data.
		set
		{
			CachedResponse = value;
			Save();
			if (ExperienceManager.Instance.GetExperienceLevel().gainedLevel)
			{
				Debug.Log("Gained level :)");
				if (OnGainedLevel!= null)
				{
					OnGainedLevel.Invoke();
				}
			}
			if (PopupController.Instance != null)
			{
				PopupController.Instance.CheckMessages();
			}
			if (OnEconomyChanged != null)
			{
				OnEconomyChanged.Invoke();
			}
			Debug.Log(value.ToString());
		}
	}

	/// <summary>
	/// Writes the cache under the key the getter reads, and PlayerPrefs.Save flushes it to storage
	/// at once.
	/// </summary>
	public static void Save()
	{
		PlayerPrefs.SetString("economyCache", CachedResponse.ToString());
		PlayerPrefs.Save();
	}

	/******************
	 * Helper classes *
	 ******************/
	
	public class IntervalHelper
	{
		/// <summary>
		/// Regenerating counter: lastValue is the count at lastUpdate, a Utils.TimestampInt time,
		/// and one unit is added per intervalSeconds.
		/// </summary>
		public int lastValue;
		public int maxValue;
		public int lastUpdate;
		public int intervalSeconds;
		public bool infiniteValue;
		public bool isInfiniteTimed;
		public int extraValue;
		public DateTime infiniteEnds = System.DateTime.Now;
		/// <summary>
		/// The regenerated count is capped at maxValue, and extraValue is added after the cap, so
		/// it can exceed the max. With 2 + 1500 / 600 = 4, a max of 5 and an extra of 1, the result
		/// is 5. Math.Max stops division by zero when the interval is 0.
		/// </summary>
		public int getValue()
		{
			var timeSpent = getTimeSpent();
			return Mathf.Min(lastValue + timeSpent / Math.Max(1, intervalSeconds), maxValue) + extraValue;
		}
		
		/// <summary>
		/// Now plus what remains of the current interval: 1500 s spent with a 600 s interval gives
		/// 1500 % 600 = 300, so now + 300.
		/// </summary>
		public int getNextUpdate()
		{
			return Utils.TimestampInt() + (intervalSeconds - (getTimeSpent() % Math.Max(1, intervalSeconds)));
		}
		
		/// <summary>
		/// Seconds until the next unit; 300 in the example above.
		/// </summary>
		public int getTimeLeft()
		{
			return getNextUpdate() - Utils.TimestampInt();
		}
		
		public int getTimeSpent()
		{
			return Utils.TimestampInt() - lastUpdate;
		}
	}
	
	/****************
	 * Economy data *
	 ****************/
	
	public static void Refresh(Action callback)
	{
		// The popup is hidden and the callback is run whether the refresh succeeded or not. Only a
		// successful response replaces the economy data, which here sits under "player".
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		if (PopupController.Instance != null)
		{
			PopupController.Instance.ShowWaitForServer(popupHeader, popupContent);
		}
		
		Backend.Instance.RefreshManual(
			json => 
			{
				if (PopupController.Instance != null)
				{
					PopupController.Instance.Hide();
				}
				if (json.success)
				{
					var playerJson = json.json.GetJson("player");
					var economyJson = playerJson.GetJson("economy");
					// LoadIntervalHelper measures how long the cached data has aged from this
					// local stamp.
					economyJson["timestamp"] = Utils.TimestampInt();
					LatestResponse = economyJson;
				}
				if (callback!=null)
					callback();
			}
		);
	}
	
	/// <summary>
	/// Like the other action methods, this only fills the request and popup text; Purchase does the
	/// sending and the cache update.
	/// </summary>
	public static void CurrencyConversion(string id, Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "conversion";
		input["type"] = id;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		Purchase(input, callback);
	}

	public static void Skin(string car, string skin, Action<Backend.JsonResponse> callback)
	{ 
		var input = new JsonObject();
		input["car"] = car;
		input["action"] = "skin";
		input["type"] = skin;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		Purchase(input, callback);
	}
	
	public static void Upgrade(string car, int slot, Action<Backend.JsonResponse> callback)
	{	
		var input = new JsonObject();
		input["car"] = car;
		input["action"] = "upgrade";
		// For upgrade and unlock, "type" carries the integer slot rather than a string id.
		input["type"] = slot;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		Purchase(input, callback);
	}
	public static void Unlock(string car, int slot, Action<Backend.JsonResponse> callback)
	{	
		var input = new JsonObject();
		input["car"] = car;
		input["action"] = "unlock";
		input["type"] = slot;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING_PURCHASE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		Purchase(input, callback);
	}

	public static void Inapp(string itemId, string receipt, Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "inapp";
		// The platform name tells the server which store issued the receipt.
		input["type"] = Application.platform.ToString();
		input["item"] = itemId;
		input["receipt"] = receipt;

		popupHeader = I2.Loc.ScriptLocalization.Get("VALIDATING_PURCHASE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		Purchase(input, callback);
	}

	public static void ClaimChest(string chestType, bool isUpgraded, bool isVideoUpgrade, Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "chest";
		input["type"] = "claim";
		input["chestType"] = chestType;
		input["isUpgraded"] = isUpgraded;
		input["isVideoUpgrade"] = isVideoUpgrade;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("VALIDATING_CHEST");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");

		// No wait popup for chest claims, so the header set above is not shown.
		Purchase(input, callback, false);
	}

	public static void DailyChallenge(float time, Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "dailychallenge";
		input["time"] = time;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("VALIDATING_CHALLENGE");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		Purchase(input, callback, false);
	}

	public static void BeginnerLeague(int placement, Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "beginnerleague";
		input["placement"] = placement;
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		Purchase(input, callback);
	}

	public static void ConsumeChestBoost(Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "useChestBoost";
		
		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		Purchase(input, callback);
	}

	/// <summary>
	/// The popup is shown and hidden only when showPopup is true and a PopupController exists. The
	/// callback runs for both success and failure. Unlike Refresh, the economy object is read from
	/// the response root.
	/// </summary>
	public static void Purchase(JsonObject input, System.Action<Backend.JsonResponse> callback, bool showPopup = true)
	{
		if (PopupController.Instance != null && showPopup)
		{
			PopupController.Instance.ShowWaitForServer(popupHeader, popupContent);
		}
		Backend.Instance.BackendPurchase(input,
			(json) =>
			{
				if (PopupController.Instance != null && showPopup)
				{
					PopupController.Instance.Hide();
				}
				if (json.success)
				{
					var economyJson = json.json.GetJson("economy");
					economyJson["timestamp"] = Utils.TimestampInt();
					// Marked complete before LatestResponse is assigned, so OnEconomyChanged
					// handlers already see the completed challenge.
					if (economyJson.GetBool("dailyChallengeCompleted", false)==true)
					{
						DailyChallengeHelper.Instance.SetCompleted(true);
					}
					LatestResponse = economyJson;
				}
				if (callback != null)
				{
					callback(json);
				}
			}
		);
	}

	/// <summary>
	/// The server's timeSpent was true when the cache was saved, so its age (diff) is added back.
	/// If 100 s were spent and the cache is 50 s old, lastUpdate is now - 150. infiniteEnds is used
	/// only for its sign, to set isInfiniteTimed, while the end time comes from infiniteTimeLeft
	/// minus the same age. lastValue and maxValue default to 5 when missing.
	/// </summary>
	static void LoadIntervalHelper(JsonObject json, ref IntervalHelper helper)
	{
		var oldTimestamp = LatestResponse.GetInt("timestamp");
		var diff = Utils.TimestampInt() - oldTimestamp;
		var timeSpent = (int)json.GetDouble("timeSpent");
		var infiniteEnds = (int)(json.GetLong("infiniteValueEnds") / 1000f);
		var infiniteTimeLeft = json.GetInt("infiniteTimeLeft");
		helper.intervalSeconds = json.GetInt("intervalSeconds");
		helper.lastUpdate = Utils.TimestampInt() - timeSpent - diff;
		helper.lastValue = json.GetInt("lastValue", 5);
		helper.maxValue = json.GetInt("maxValue", 5);
		helper.infiniteValue = json.GetBool("infiniteValue");
		helper.isInfiniteTimed = infiniteEnds > 0;
		helper.extraValue = json.GetInt("extraValue");
		helper.infiniteEnds = System.DateTime.Now.AddSeconds(infiniteTimeLeft - diff);
	}
	
	/// <summary>
	/// Each getter refills and returns the same shared instance, so a reference obtained earlier
	/// changes when the getter is called again.
	/// </summary>
	private static IntervalHelper boost = new IntervalHelper();
	private static IntervalHelper freeDisconnects = new IntervalHelper();
	private static IntervalHelper freeDiamonds = new IntervalHelper();

	public static IntervalHelper GetChestBoost()
	{
		// The matching sub-object of the cached economy; the other two getters read
		// "freeDisconnects" and "freeDiamonds".
		var json = LatestResponse.GetJson("chestBoost");
		
		LoadIntervalHelper(json, ref boost);
		return boost;
	}
	
	public static IntervalHelper GetFreeDisconnects()
	{
		var json = LatestResponse.GetJson("freeDisconnects");
		
		LoadIntervalHelper(json, ref freeDisconnects);
		return freeDisconnects;
	}
	
	public static IntervalHelper GetFreeDiamonds()
	{
		var json = LatestResponse.GetJson("freeDiamonds");
		
		LoadIntervalHelper(json, ref freeDiamonds);
		return freeDiamonds;
	}
	
	public static void FreeDiamonds(Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "freeDiamonds";

		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		Purchase(input, callback);
	}

	public static void BonusChest(Action<Backend.JsonResponse> callback)
	{
		var input = new JsonObject();
		input["action"] = "bonusChest";

		popupHeader = I2.Loc.ScriptLocalization.Get("CONFIRMING");
		popupContent = I2.Loc.ScriptLocalization.Get("WAITING_FOR_SERVER");
		
		// The bonus chest, like chest claims and the daily challenge, is sent without a wait
		// popup.
		Purchase(input, callback, false);
	}
}
