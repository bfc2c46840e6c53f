/*
 * Maps the player's "rank" from the profile onto an ordered list of LeagueDef thresholds. Awake
 * numbers the leagues by index and subscribes to three events: shared cloud prefs loads, which can
 * overwrite thresholds; rank updates, which record the delta and detect promotion; and login,
 * which refreshes the cached league. Lookups scan from the top league down, so the list must rise
 * in requiredTrophies.
 */
using UnityEngine;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;

public class LeagueManager : MonoBehaviour
{
	public static LeagueManager Instance = null;
	
	public List<LeagueDef> leagues = new List<LeagueDef> ();
	bool leagueChanged;

	/// <summary>
	/// The league number last seen, kept so OnRankUpdate can compare before and after; -1 until
	/// Awake sets it.
	/// </summary>
	int currentLeague = -1;
	public int lastRankUpdate { get; private set; }

	void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
			for (int i = 0; i < leagues.Count; i++)
			{
				leagues[i].leagueNumber = i;
			}

			CloudPlayerPrefs.OnLoaded += OnCloudLoad;
			RankSystem.OnRankUpdate += OnRankUpdate;
			Backend.OnLogin += OnLogin;

			currentLeague = GetCurrentLeague().leagueNumber;
        }
    }

	void OnLogin(bool success)
	{
		currentLeague = GetCurrentLeague().leagueNumber;
	}

	/// <summary>
	/// Current rank minus the last delta: 120 after a +20 update gives 100. It equals the current
	/// rank before any update.
	/// </summary>
	public int GetPreviousRank()
	{
		return GetCurrentRank() - lastRankUpdate;
	}

	public int GetCurrentRank()
	{
		return Profile.GetProfile().root.GetInt("rank");
	}

	/// <summary>
	/// Set only on promotion to a higher league number; a demotion or no change resets it to false.
	/// </summary>
	public void OnRankUpdate(int delta)
	{
		lastRankUpdate = delta;

		int previousLeagueID = currentLeague;
		currentLeague = GetCurrentLeague().leagueNumber;

		leagueChanged = false;
		if (currentLeague > previousLeagueID)
		{
			leagueChanged = true;
		}
	}

	void OnDestroy()
	{
		CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
		RankSystem.OnRankUpdate -= OnRankUpdate;
		Backend.OnLogin -= OnLogin;
	}
	
	void OnCloudLoad(CloudPlayerPrefs obj)
	{
		if (obj.IsShared)
		{
			var limits = CloudPlayerPrefs.SharedInstance.GetIntList("leagueLimits");
			// Only as many thresholds as both lists share are copied; leagues past the shared list
			// keep their asset values.
			for (int i = 0; i < Mathf.Min(limits.Count, leagues.Count); i++)
			{
				leagues[i].requiredTrophies = (int)limits[i];
			}
		}
	}
	
	public bool LeagueChanged()
	{
		return leagueChanged;
	}

	/// <summary>
	/// Compares the league reference with the first entry; IsBronzeLeague needs at least two
	/// leagues.
	/// </summary>
	public bool IsBeginnerLeague()
	{
		if (GetCurrentLeague() == leagues[0])
		{
			return true;
		}
		return false;
	}

	public bool IsBronzeLeague()
	{
		if (GetCurrentLeague() == leagues[1])
		{
			return true;
		}
		return false;
	}

	public bool IsLastLeague()
	{
		if (GetCurrentLeague() == leagues[leagues.Count - 1])
		{
			return true;
		}
		return false;
	}

	public LeagueDef GetCurrentLeague()
	{
		var profile = Profile.GetProfile();
		var rank = profile.root.GetInt("rank");
		return GetLeague(rank);
	}

	public int GetCurrentLeagueID()
	{
		var profile = Profile.GetProfile();
		var rank = profile.root.GetInt("rank");
		return GetLeagueID(rank);
	}

	/// <summary>
	/// The first league whose threshold is above the rank. With thresholds 0, 100 and 300, rank 150
	/// gives index 2; at the top it returns the last league itself.
	/// </summary>
	public LeagueDef GetNextLeague()
	{
		var profile = Profile.GetProfile();
		var rank = profile.root.GetInt("rank");

		for (int i = 0; i < leagues.Count; i++)
		{
			if (rank < leagues[i].requiredTrophies)
			{
				return leagues[i];
			}
		}
		return leagues[leagues.Count - 1];
	}

	/// <summary>
	/// The highest league whose threshold the rank reaches: rank 150 gives index 1. A rank below
	/// every threshold falls back to the first league.
	/// </summary>
	public LeagueDef GetLeague(int rank)
	{
		for (var i = leagues.Count - 1; i >= 0; i--)
		{
			if (rank >= leagues[i].requiredTrophies)
			{
				return leagues[i];
			}
		}
		return leagues[0];
	}
	
	public LeagueDef GetLeagueWithID(int ID)
	{
		// Out-of-range IDs go to the nearest end, so -3 gives league 0.
		ID = Mathf.Clamp(ID, 0, leagues.Count - 1);
		return leagues[ID];
	}
	
	public int GetIDWithLeague(LeagueDef league)
	{
		for (int i = 0; i < leagues.Count; i++)
		{
			if (league == leagues[i])
			{
				return i;
			}
		}
		// A league not in the list also returns 0, the same as the first league.
		return 0;
	}

	/// <summary>
	/// The same top-down scan as GetLeague, returning the index instead.
	/// </summary>
	public int GetLeagueID(int rank)
	{
		for (int i = leagues.Count - 1; i >= 0; i--)
		{
			if (rank >= leagues[i].requiredTrophies)
			{
				return i;
			}
		}
		return 0;
	}
}
