/*
 * Builds the race results at race start from the room's connected and disconnected players.
 * Entries are updated with finish times and rank deltas as player metadata changes. GetSortedList
 * sorts the shared list in place by time, then rank, then ID.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using I2.Loc;

public class ResultsHelper : MonoBehaviour {

	public static ResultsHelper Instance;

	public List<Item> Results = new List<Item>();
	
	void Awake()
	{
		if (Instance == null)
		{
			Instance = this;

			Race.OnRaceStart += OnRaceStart;
			MyPlayer.OnMetadataChanged += OnMetadataChanged;
		}
	}

	void OnDestroy()
	{
		Race.OnRaceStart -= OnRaceStart;
		MyPlayer.OnMetadataChanged -= OnMetadataChanged;
	}

	public Item Find(MyPlayer player)
	{
		foreach (var item in Results)
		{
			if (item.ID == player.ID)
			{
				return item;
			}
		}
		
		return null;
	}

	/// <summary>
	/// A time is copied only when it is non-negative. A rank delta is applied only while DeltaRank
	/// is 0: Rank 100 with +15 becomes 115, and later deltas are ignored.
	/// </summary>
	void OnMetadataChanged(MyPlayer player, string key)
	{
		foreach (var item in Results)
		{
			if (item.ID == player.ID)
			{
				if (key=="time" && player.TotalTime >= 0)
				{
					item.TotalTime = player.TotalTime;
				}
				else if (key=="deltaRank" && item.DeltaRank == 0)
				{
					item.Rank += player.DeltaRank;
					item.DeltaRank = player.DeltaRank;
				}
				break;
			}
		}
	}

	void OnRaceStart()
	{
		Results.Clear();
		// Disconnected players get entries too, so they still appear and sort in the results.
		foreach (var item in GameRoom.CurrentRoom.Players)
		{
			Results.Add(new Item(item));
		}
		foreach (var item in GameRoom.CurrentRoom.DisconnectedPlayers)
		{
			Results.Add(new Item(item));
		}
	}

	public List<Item> GetSortedList()
	{
		Results.Sort();
		return Results;
	}

	/// <summary>
	/// A player with no entry gives -1 from IndexOf. The call also re-sorts the shared Results
	/// list.
	/// </summary>
	public int GetPlacement(MyPlayer player)
	{
		Item item = null;
		foreach (var i in Results)
		{
			if (i.ID == player.ID)
			{
				item = i;
				break;
			}
		}
		return GetSortedList().IndexOf(item);
	}
	
	public class Item : IComparable<Item>
	{
		public int ID;
		public bool IsMe;
		public string Username;
		public float TotalTime;
		public int Rank;
		public int DeltaRank;
		public Sprite Icon;
		public MyPlayer player;
		public bool isGhost;
		
		public Item(MyPlayer player)
		{
			ID = player.ID;
			Username = player.Username;
			// -1 marks an entry as not finished; CompareTo treats any time of 0 or less as
			// infinite.
			TotalTime = -1;
			Rank = player.Rank;
			DeltaRank = 0;
			IsMe = player.IsMe;
			this.player = player;
			
			// The picture arrives through a callback, and only the first non-null sprite is kept.
			Profile.GetProfilePic(player.Facebook, player.Social, (sprite) => {
				if (Icon == null && sprite != null)
				{
					Icon = sprite;
				}
			}, ProfilePictureSize.SMALL);
		}

		/// <summary>
		/// Earlier finish times come first, and unfinished entries go after all finished ones: 60
		/// against -1 puts the 60 first. Ties go to the higher Rank, then the lower ID, so the
		/// order is total.
		/// </summary>
		public int CompareTo(Item other)
		{
			var t1 = TotalTime > 0 ? TotalTime : Mathf.Infinity;
			var t2 = other.TotalTime > 0 ? other.TotalTime : Mathf.Infinity;
			if (t1 > t2)
			{
				return 1;
			}
			else if (t2 > t1)
			{
				return -1;
			}
			else
			{
				if (Rank < other.Rank)
				{
					return 1;
				}
				else if (Rank > other.Rank)
				{
					return -1;
				}
				else
				{
					return ID.CompareTo(other.ID);
				}
			}
		}
	}
}
