/*
 * Polls the backend for a match. StartMatchmaking disconnects, resets state and calls
 * UpdateMatchmaking, which sends a request with HandleMatchmakingResponse as the callback. A
 * successful but unready response schedules another poll after 3 seconds. An "isReady" response
 * records the time, joins the room named by its server and room fields and raises OnMatchFound.
 * After the join, JoinedRoom creates bots from "playerInfo", and the master hides the room. Every
 * getter reads the stored Response JSON.
 */
using VallaNex;
using SimpleJson;
using System;
using UnityEngine;

public class MatchmakingHelper : MonoBehaviour
{
	public static event Action OnMatchmakingStart;
	public static event Action OnMatchmakingUpdateFailed;
	public static event Action OnMatchFound;

	/// <summary>
	/// Assigned only by the first Awake; later instances neither become Instance nor subscribe to
	/// OnJoinedRoom.
	/// </summary>
	public static MatchmakingHelper Instance;
	public JsonObject Response { get; private set; }
	public bool IsMatchmaking { get; private set; }
	public float MatchFoundTimestamp { get; private set; }
	public float SearchStarted { get; private set; }
	public float WaitedForPlayersTime { get { return Time.realtimeSinceStartup - MatchFoundTimestamp; } }
	public string LastJoinedRoom { get; private set; }
	/// <summary>
	/// Before a match it counts from the search start; once MatchFound is true it counts from the
	/// moment the match arrived.
	/// </summary>
	public float SearchTime
	{
		get
		{
			if (MatchFound)
			{
				return Time.realtimeSinceStartup - MatchFoundTimestamp;
			}
			return Time.realtimeSinceStartup - SearchStarted;
		}
	}
	/// <summary>
	/// Each getter returns an empty string or false when Response lacks the key.
	/// </summary>
	public string Server { get { return Response.GetString("server", string.Empty); } }
	public string GameId { get { return Response.GetString("gameId", string.Empty); } }
	public string Room { get { return Response.GetString("room", string.Empty); } }
	public string Scene { get { return Response.GetString("scene", string.Empty); } }
	public bool MatchFound { get { return Response.GetBool("isReady", false); } }
	public string[] PlayerList { get { return Response.GetStringArray("playerList"); } }

	private int errorCount;

	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
			Response = new JsonObject();
			MultiplayerHelper.OnJoinedRoom += JoinedRoom;
		}
	}

	private void OnDestroy()
	{
		MultiplayerHelper.OnJoinedRoom -= JoinedRoom;
	}

	// Start matchmaking: Sends a request to start or update the request.
	// No need to call again if the request is pending.
	public void StartMatchmaking()
	{
		if (!IsMatchmaking)
		{
			// Dropping any current connection first means the match's room is joined from a
			// disconnected state.
			MultiplayerHelper.Disconnect();
			errorCount = 0;
			// An empty Response makes MatchFound false until a fresh ready response arrives.
			Response.Clear();
			SearchStarted = Time.realtimeSinceStartup;
			IsMatchmaking = true;
			UpdateMatchmaking();
			if (OnMatchmakingStart != null)
			{
				OnMatchmakingStart();
			}
		}
		else
		{
			Debug.LogError("Already matchmaking");
		}
	}

	private void HandleMatchmakingResponse(Backend.JsonResponse response)
	{
		// Responses arriving after a match is stored are ignored.
		if (MatchFound)
		{
			return;
		}

		if (!response.success)
		{
			errorCount++;
			// The first consecutive failure is retried after 3 seconds. A second one, or any
			// failure when Backend.IsOldVersion is true, raises OnMatchmakingUpdateFailed and
			// schedules no further poll.
			if (errorCount <= 1 && !Backend.IsOldVersion)
			{
				Debug.LogError("Matchmaking request error #" + errorCount + ". Trying again.");
				Invoke("UpdateMatchmaking", 3);
			}
			else
			{
				if (OnMatchmakingUpdateFailed != null)
				{
					OnMatchmakingUpdateFailed();
				}
			}
		}
		else
		{
			errorCount = 0;
			// The stored Response is replaced by the "match" object, which every getter then
			// reads.
			Response = response.json.GetJson("match");
			if (MatchFound)
			{
				Debug.Log("Match found:" + Response.ToString());
				MatchFoundTimestamp = Time.realtimeSinceStartup;
				LastJoinedRoom = GameId;
				MultiplayerHelper.JoinRoom(Server, Room);
				if (OnMatchFound != null)
				{
					OnMatchFound();
				}
			}
			else
			{
				// Not ready yet: this named Invoke keeps the polling loop going.
				Invoke("UpdateMatchmaking", 3);
			}
		}
	}

	public void UpdateMatchmaking()
	{
		// StopMatchmaking only clears the flag; the next scheduled call returns here and the loop
		// ends.
		if (MatchFound || !IsMatchmaking)
		{
			return;
		}

		Backend.Instance.Matchmaking(HandleMatchmakingResponse);
	}

	// Stop matchmaking
	public void StopMatchmaking()
	{
		IsMatchmaking = false;
	}

	private void JoinedRoom()
	{
		// Acts only on rooms joined through matchmaking, not on every room join.
		if (IsMatchmaking && MatchFound)
		{
			if (Response.ContainsKey("playerInfo"))
			{
				JsonArray botsArray = Response.GetArray("playerInfo");
				MultiplayerHelper.CreateRacingLeagueBots(botsArray);
			}
			if (MyPlayer.Me.IsMaster)
			{
				GameRoom.CurrentRoom.IsVisible = false;
			}
		}
	}
}
