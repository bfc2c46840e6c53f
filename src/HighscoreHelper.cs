/*
 * Client-side leaderboard helpers. The fetch methods keep each successful backend response in
 * memory for 60 seconds, keyed by their joined arguments, and answer repeat requests from that
 * cache unless force is set. Scores that fail to post can be queued as JSON strings under
 * "postScoreCache" in CloudPlayerPrefs, and ProcessCache works through that queue one item at a
 * time, oldest first. The local best time for each level is stored under "bestScore" plus the
 * level name, and a lower time is better.
 */
using UnityEngine;
using SimpleJson;
using System.Collections.Generic;
using System;

public static class HighscoreHelper {
	static Dictionary<string, CachedJsonResponse> HighscoreCache = new Dictionary<string, CachedJsonResponse>();

	/// <summary>
	/// On a miss this returns a new empty entry whose null response makes IsOk false, so the caller
	/// goes to the backend.
	/// </summary>
	private static CachedJsonResponse GetCachedJsonResponse(string key) 
	{
		if (HighscoreCache.ContainsKey (key)) {
			return HighscoreCache [key];
		}

		return new CachedJsonResponse ();
	}

	/// <summary>
	/// One queued score. Serialize and the JsonObject constructor use the same keys: name, time,
	/// meta and filter.
	/// </summary>
	public class PostScoreCacheItem {
		public PostScoreCacheItem(JsonObject obj) {
			// A missing or malformed key throws and is swallowed. Fields read before the failure
			// keep their values and the rest stay null or 0.
			try {
				LevelName = obj["name"].ToString();
				Time = float.Parse(obj["time"].ToString());
				Metadata = (JsonObject)obj["meta"];
				Filter = obj["filter"].ToString();
			}
			catch(Exception) {

			}
		}
		public PostScoreCacheItem(string levelname, float time, JsonObject metadata, string filter) {
			LevelName = levelname;
			Time = time;
			Metadata = metadata;
			Filter = filter;
		}
		
		public string LevelName;
		public float Time;
		public JsonObject Metadata;
		public string Filter;
		
		public string Serialize() {
			JsonObject obj = new JsonObject();
			obj["name"] = LevelName;
			obj["time"] = Time;
			obj["meta"] = Metadata;
			obj["filter"] = Filter;
			
			return obj.ToString();
		}
	}
	public static event Action<PostScoreCacheItem> OnPostScoreSuccess;

	/// <summary>
	/// Posts only the first queued item. On success that entry is removed and the method calls
	/// itself for the next one; on failure it stops and leaves the queue for a later call.
	/// </summary>
	public static void ProcessCache() {
		var postScoreCache = GetPostScoreCache();
		Debug.Log("Processing cache with " + postScoreCache.Count + " items");
		if(postScoreCache.Count > 0) {
			var score = postScoreCache[0];

			Backend.Instance.PostHighScore(score.LevelName, score.Time, score.Metadata, score.Filter, (Backend.JsonResponse json) => {
				Debug.Log("Post score from cache:" + json.success);
				if(json.success) {
					// The stored list is read again here, so entries added while the request was
					// pending are kept.
					var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");
					cache.RemoveAt(0);
					CloudPlayerPrefs.Instance.SetStringList("postScoreCache", cache);
					
					if(cache.Count>0) {
						ProcessCache();
					}
				}
			});
		}
	}

	/// <summary>
	/// Entries that fail to deserialize are logged and left out of the result, but they stay in
	/// storage.
	/// </summary>
	public static List<PostScoreCacheItem> GetPostScoreCache() {
		var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");
		var list = new List<PostScoreCacheItem>();

		foreach(string x in cache) {
			try {
				var item = new PostScoreCacheItem(SimpleJson.SimpleJson.DeserializeObject<JsonObject>(x));
				list.Add(item);
			}
			catch(Exception e) {
				Debug.LogException(e);
			}
		}

		return list;
	}
	public static void AddToCache(PostScoreCacheItem score) {
		var cache = CloudPlayerPrefs.Instance.GetStringList("postScoreCache");
		cache.Add(score.Serialize());
		CloudPlayerPrefs.Instance.SetStringList("postScoreCache", cache);
	}
	
	/// <summary>
	/// Gets the best time of the local player
	/// </summary>
	/// <param name="levelname"></param>
	/// <returns></returns>
	public static float GetBestTime(string levelname) {
		// A level with no saved time gives positive infinity, so any first finish counts as a
		// best.
		return (float) CloudPlayerPrefs.Instance.GetFloat("bestScore" + levelname, float.PositiveInfinity);
	}
	
	/// <summary>
	/// Updates highscore if better
	/// </summary>
	/// <param name="levelname"></param>
	/// <param name="time"></param>
	public static void UpdateBestTime(string levelname, float time) {
		// For example, with 62.5 saved, a new 61.0 is stored and a 63.0 is ignored.
		if(time < GetBestTime(levelname)) {
			CloudPlayerPrefs.Instance.SetFloat("bestScore" + levelname, time);
		}
	}
	
	/// <summary>
	/// Posts a score to the server. if server call fails(no connection, no server), score will be cached (if useCache is true)
	/// </summary>
	/// <param name="score"></param>
	/// <param name="useCache"></param>
	/// <param name="callback"></param>
	public static void PostScore(PostScoreCacheItem score, bool useCache, Action<Backend.JsonResponse> callback) {
		// The local best is updated before the post, whatever its outcome.
		UpdateBestTime(score.LevelName, score.Time);
		
		Backend.Instance.PostHighScore(score.LevelName, score.Time, score.Metadata, score.Filter, (Backend.JsonResponse json) => {
			if(!json.success) {
				if(useCache) {
					AddToCache(score);
					Debug.LogError("Highscore post failed but was added to cache.");
				}
				// The callback runs on both paths. OnPostScoreSuccess fires only on success, after
				// the callback.
				callback(json);
			}
			else {
				callback(json);
				if(OnPostScoreSuccess != null) {
					OnPostScoreSuccess(score);
				}
			}
		});
	}
	
	public static void FetchHighscores(string leaderboardName, string countryName, int rangeStart, int scoreCount, string filterData, Action<List<Highscore>> callback, bool force = false) {
		// For example, "Track1" with rangeStart 0, scoreCount 10, country "US" and an empty filter
		// gives the key "Track1010US".
		var key = leaderboardName + rangeStart + scoreCount + countryName + filterData;
		CachedJsonResponse cachedJson = GetCachedJsonResponse (key);

		if (force || !cachedJson.IsOk ()) {
			Backend.Instance.GetHighscores (leaderboardName, countryName, rangeStart, scoreCount, filterData, (Backend.JsonResponse json) => {
				List<Highscore> scores = new List<Highscore>();
				if (json.success) {
					scores = ParseHighscores (json.json, rangeStart);
					HighscoreCache [key] = new CachedJsonResponse (json);
					// rangeStart is kept with the response so that a cached parse numbers the
					// ranks the same way.
					HighscoreCache [key].userData = rangeStart;
				} else {
					// On failure the callback gets an empty list and the cache is left unchanged.
					Debug.LogError (json.json);
				}
				callback (scores);
			});
		} else {
			Debug.Log (string.Format("Fetch scores from cache because last request was {0} secs ago", cachedJson.Age()));
			List<Highscore> scores = ParseHighscores (cachedJson.response.json, (int)cachedJson.userData);
			callback (scores);
		}
	}

	public static void FetchFriendScores(string leaderboardName, Action<List<Highscore>> callback, bool force = false) {
		var key = leaderboardName+"friendscores";
		CachedJsonResponse cachedJson = GetCachedJsonResponse (key);
		
		if (force || !cachedJson.IsOk ()) {
			Backend.Instance.GetFriendScores (leaderboardName, (Backend.JsonResponse json) => {
				List<Highscore> scores = new List<Highscore>();
				if (json.success) {
					// Friend scores are always numbered from 1.
					scores = ParseHighscores (json.json, 1);
					HighscoreCache [key] = new CachedJsonResponse (json);
				} else {
					Debug.LogError (json.json);
				}
				callback (scores);
			});
		} else {
			Debug.Log (string.Format("Fetch scores from cache because last request was {0} secs ago", cachedJson.Age()));
			List<Highscore> scores = ParseHighscores (cachedJson.response.json, 1);
			callback (scores);
		}
	}
	
	/// <summary>
	/// Numbers entries one after another from startRank; for example, 11 gives 11, 12, 13. On an
	/// exception, the error and the JSON are logged and the entries parsed so far are returned.
	/// </summary>
	static List<Highscore> ParseHighscores(JsonObject json, int startRank) {
        List<Highscore> highscores = new List<Highscore>();
        try {
            JsonArray array = (JsonArray)json["scores"];
            foreach(JsonObject obj in array) {
                Highscore h = new Highscore(obj, startRank++);
                highscores.Add(h);
            }
        }
        catch(Exception e) {
		     Debug.LogException(e);
            Debug.LogError(json.ToString());
        }
		return highscores;
	}

	
	public static void FetchRanks(string range, string country, bool useLegendaryTrophies, Action<JsonArray> callback, bool force = false) {
		var key = range + country + "ranks" + useLegendaryTrophies;
		CachedJsonResponse cachedJson = GetCachedJsonResponse (key);

		// The response is cached only after the "ranks" cast succeeds. On a backend failure or a
		// bad response the callback is never invoked.
		if (force || !cachedJson.IsOk ()) {
			Backend.Instance.GetRankings (range, country, useLegendaryTrophies, (Backend.JsonResponse json) => {
				if(json.success) {
					try {
						JsonArray rankings = (JsonArray)json.json["ranks"];
						HighscoreCache[key] = new CachedJsonResponse(json);
						callback(rankings);
					}
					catch(Exception e) {
						Debug.LogError(e.Message);
					}
				}
				else {
					Debug.LogError(json.json);
				}
			});
		} else {
			Debug.Log (string.Format("Fetch ranks from cache because last request was {0} secs ago", cachedJson.Age()));
			// There is no try here; the cached response already passed this cast when it was
			// stored.
			callback ((JsonArray)cachedJson.response.json["ranks"]);
		}
	}

	public static void FetchFriendRanks(Action<JsonArray> callback, bool force = false, bool sortByLegendaryTrophies = false) {
		// Only the sort flag changes the key, so the two orderings are cached separately.
		var key = "friendranks"+sortByLegendaryTrophies;
		CachedJsonResponse cachedJson = GetCachedJsonResponse (key);
		
		if (force || !cachedJson.IsOk ()) {
			Backend.Instance.GetFriends (sortByLegendaryTrophies, (Backend.JsonResponse json) => {
				if(json.success) {
					try {
						JsonArray rankings = (JsonArray)json.json["friends"];
						HighscoreCache[key] = new CachedJsonResponse(json);
						callback(rankings);
					}
					catch(Exception e) {
						Debug.LogError(e.Message);
					}
				}
				else {
					Debug.LogError(json.json);
				}
			});
		} else {
			Debug.Log (string.Format("Fetch ranks from cache because last request was {0} secs ago", cachedJson.Age()));
			callback ((JsonArray)cachedJson.response.json["friends"]);
		}
	}



	/// <summary>
	/// One cached backend response with the time it arrived. userData carries extra context, such
	/// as a starting rank.
	/// </summary>
	public class CachedJsonResponse {
		public Backend.JsonResponse response;
		public float time;

		public object userData;

		public CachedJsonResponse() {
			
		}
		public CachedJsonResponse(Backend.JsonResponse response) {
			this.response = response;
			//we care about when the response happens, not when we try to cache it
			this.time = Time.realtimeSinceStartup;
		}
		
		/// <summary>
		/// A response counts as fresh when one exists and it arrived less than timeout seconds ago,
		/// 60 by default. realtimeSinceStartup keeps counting even when timeScale is 0.
		/// </summary>
		public bool IsOk(float timeout = 60f) {
			return response != null && Age() < timeout;
		}
		
		public float Age() {
			return Time.realtimeSinceStartup - time;
		}
	}
}
