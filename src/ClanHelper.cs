/*
 * Wraps the backend's clan endpoint and keeps the last clan state in memory and in PlayerPrefs
 * under "clanCache". Each action builds a JsonObject of flags and passes it to Request. Request is
 * the single path to Backend.Instance.ClanRequest. When a successful reply carries a "clan"
 * object, Request stores it as LatestResponse and copies the clan tag, name and id into the
 * profile if the player has permissions. It then raises OnClanUpdated before calling the caller's
 * callback. The membership and permission queries all read LatestResponse, so they reflect the
 * most recent reply.
 */
using System;
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;

public static class ClanHelper
{
    /// <summary>
    /// Raised inside Request after a new "clan" object is stored, and before the caller's callback
    /// runs.
    /// </summary>
    public static event Action OnClanUpdated;

    /// <summary>
    /// Filled lazily by the LatestResponse getter, so the first read after startup comes from
    /// PlayerPrefs and not from the network.
    /// </summary>
    static JsonObject cachedResponse;
    public static JsonObject LatestResponse
    {
        get
        {
            // A missing key falls back to "{ }", which parses to an empty object. Unparsable text
            // is replaced by an empty object and logged, so the getter returns a non-null object
            // after a load.
            if (cachedResponse == null)
            {
                var str = PlayerPrefs.GetString("clanCache", "{ }");
                try
                {
                    cachedResponse = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(str);
                }
                catch (Exception ex)
                {
                    cachedResponse = new JsonObject();
                    Debug.LogError(ex.Message);
                    Debug.LogError(str);
                }
            }
            return cachedResponse;
        }
        // Every assignment is written to PlayerPrefs at once, so the cache survives a restart.
        set
        {
            cachedResponse = value;
            Save();
        }
    }

    /// <summary>
    /// Keyed by the serialized request JSON, so identical requests share one entry. Entries are
    /// replaced but never removed, and the map lives only in memory.
    /// </summary>
    static Dictionary<string, Backend.JsonResponse> requestCache = new Dictionary<string, Backend.JsonResponse>();

    public static void Save()
    {
        PlayerPrefs.SetString("clanCache", cachedResponse.ToString());
        PlayerPrefs.Save();
    }

    /// <summary>
    /// After a successful create, the backend is refreshed before the callback runs. Request has
    /// already stored any "clan" object returned by then.
    /// </summary>
    public static void Create(string name, string tag, JsonObject iconJson, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "createClan", true }, { "createClanName", name }, { "createClanTag", tag }, { "iconJson", iconJson } },
            response => { if (response.success) { Backend.Instance.Refresh(); } callback(response); });
    }

    public static void Join(int id, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "joinClan", true }, { "joinClanId", id } }, callback);
    }

    /// <summary>
    /// This wrapper runs after Request has handled the reply. If that reply carried clan data with
    /// permissions, the profile fields are first set and then removed here.
    /// </summary>
    public static void Leave(Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "leaveClan", true } },
            resp => { 
                if (resp.success)
                {
                    Profile.GetProfile().root.Remove("clanTag");
                    Profile.GetProfile().root.Remove("clanName");
                    Profile.GetProfile().root.Remove("clanId");
                };
                callback(resp);
            });
    }

    public static void KickPlayer(int id, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "kickPlayer", true }, { "kickPlayerId", id } }, callback);
    }

    public static void SetPlayerPermissions(int playerId, int permissions, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "playerPermissions", true }, { "playerPermissionsId", playerId }, { "playerPermissionsValue", permissions } }, callback);
    }

    public static void ListClans(int start, int count, Action<Backend.JsonResponse> callback)
    {
        CachedRequest(new JsonObject() { { "listClans", true }, { "start", start }, { "count", count } }, callback);
    }

    public static void ListPlayers(int clanId, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "listPlayers", true }, { "clanId", clanId } }, callback);
    }

    public static void SearchClan(string name, int start, int count, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "searchClan", true }, { "searchString", name }, { "start", start }, { "count", count } }, callback);
    }

    /// <summary>
    /// Uses the same "searchClan" flag as SearchClan but sends a rank instead of a search string.
    /// </summary>
    public static void SearchClanRank(int rank, int count, Action<Backend.JsonResponse> callback)
    {
        Request(new JsonObject() { { "searchClan", true }, { "rank", rank }, { "count", count } }, callback);
    }

	public static void EditClan(string name, string description, string tag, JsonObject icon, Action<Backend.JsonResponse> callback)
	{
		Request(new JsonObject() { { "editClan", true }, { "description", description }, { "name", name }, { "tag", tag }, { "icon", icon }}, callback);
	}

    // Refresh clan data without doing anything else
    public static void Refresh(Action<Backend.JsonResponse> callback)
    {
        // An empty input carries no action flag, so the reply only updates the stored clan state
        // through Request.
        var inp = new JsonObject();
        Request(inp, callback);
    }
    
    /// <summary>
    /// Returns true only if the stored state says "isPlayerInClan" and the current profile id
    /// appears in "members" with permissions above zero. For example, profile id 42 with member
    /// {player 42, permissions 0} gives false.
    /// </summary>
    public static bool IsPlayerInClan()
    {
        if (LatestResponse == null)
        {
            return false;
        }

        bool inClan = LatestResponse.GetBool("isPlayerInClan");

        var permissions = 0;

        if (inClan)
        {
            // find members
            var members = LatestResponse.GetArray("members");
            for (int i = 0; i < members.Count; i++)
            {
                var item = (JsonObject)members[i];
                var playerId = item.GetInt("player");
                var currentId = Profile.GetProfile().root.GetInt("id");
                // Ids of zero or below never match, so a profile without an id never counts as a
                // member.
                if (playerId > 0 && currentId > 0 && playerId == currentId)
                {
                    permissions = item.GetInt("permissions"); 
                    break;
                }
            }
        }

        return inClan && permissions > 0;
    }

    /// <summary>
    /// Follows the same search as IsPlayerInClan but returns the matching member's "permissions"
    /// value. It returns 0 when the player is not in a clan or not listed.
    /// </summary>
    public static int GetPlayerPermission()
    {
        if (LatestResponse == null)
        {
            return 0;
        }

        bool inClan = LatestResponse.GetBool("isPlayerInClan");

        if (inClan)
        {
            // find members
            var members = LatestResponse.GetArray("members");
            for (int i = 0; i < members.Count; i++)
            {
                var item = (JsonObject)members[i];
                var playerId = item.GetInt("player");
                var currentId = Profile.GetProfile().root.GetInt("id");
                if (playerId > 0 && currentId > 0 && playerId == currentId)
                {
                    return item.GetInt("permissions"); 
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Counts only members whose permissions are above zero. With no clan it returns 0.
    /// </summary>
    public static int GetMemberCount()
    {
        bool inClan = LatestResponse.GetBool("isPlayerInClan");

        int count = 0;

        if (inClan)
        {
            var members = LatestResponse.GetArray("members");
            foreach(JsonObject member in members)
            {
                var perm = member.GetInt("permissions");
                if (perm > 0)
                {
                    count++;
                }
            }
        }
        
        return count;
    }

    /// <summary>
    /// Reuses a stored reply for the same serialized input while its age, measured in
    /// Utils.TimestampInt units, is below 60. For example, a reply stamped at 1000 is served from
    /// memory when read at 1059 and fetched again at 1060. Cache hits call back at once, without
    /// going through Request's clan handling or OnClanUpdated.
    /// </summary>
    public static void CachedRequest(JsonObject input, Action<Backend.JsonResponse> callback)
    {
        var key = input.ToString();
        if (requestCache.ContainsKey(key))
        {
            var previousResponse = requestCache[key];

            var age = Utils.TimestampInt() - previousResponse.json.GetInt("cacheTimestamp");

            if (age < 60)
            {
                Debug.Log("Clanrequest: Use cache because age is " + age);
                callback(previousResponse);
                return;   
            }
        }
            Request(input, response => { 
                // The stamp is written into the reply JSON itself, so callers see an extra
                // "cacheTimestamp" field. Replies are stored whether or not they succeeded.
                response.json["cacheTimestamp"] = Utils.TimestampInt();
                requestCache[key] = response; 
                callback(response); 
            });
    }

    /// <summary>
    /// Every clan call ends here. The callback may be null.
    /// </summary>
    public static void Request(JsonObject input, Action<Backend.JsonResponse> callback)
	{
        Backend.Instance.ClanRequest(input, json => {
            if (json.success && json.json.ContainsKey("clan"))
            {
                // The setter persists to PlayerPrefs. GetPlayerPermission on the next line then
                // reads the data just stored.
                LatestResponse = json.json.GetJson("clan");
                Debug.Log("latest clan resp: " + LatestResponse.ToString());

                // The profile keeps clan fields only for members with permissions above zero.
                // Otherwise any previous values are left as they were.
                if (GetPlayerPermission() > 0)
                {
                    Profile.GetProfile().root["clanTag"] = LatestResponse.GetString("clanTag", string.Empty);
                    Profile.GetProfile().root["clanName"] = LatestResponse.GetString("clanName", string.Empty);
                    // The id is read with GetString, so the profile holds it as a string.
                    Profile.GetProfile().root["clanId"] = LatestResponse.GetString("clanId", string.Empty);
                }

                if (OnClanUpdated != null)
                {
                    OnClanUpdated();
                }
            }

            if (callback != null)
            {
                callback(json);
            }
        });
	}

    /// <summary>
    /// Scans "members" for the given id without checking "isPlayerInClan" or permissions, so listed
    /// members with zero permissions also match.
    /// </summary>
    public static bool IsPlayerInMyClan(int playerId)
    {
        var members = LatestResponse.GetArray("members");
        foreach (JsonObject member in members)
        {
            if (member.GetInt("player") == playerId)
            {
                return true;
            }
        }
        return false;
    }
}
