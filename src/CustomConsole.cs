/*
 * An on-screen debug console: the static Log methods and the multiplayer event handlers add
 * timestamped rows to logContent. While the canvas is active, Update rebuilds the whole text every
 * frame. It shows connection and race status, a trimmed JSON line per room player, the room
 * metadata and the newest 150 log rows. The canvas starts visible on test devices, F1 shows it and
 * F2 hides it. Instance falls back to a scene search, so the static Log calls can find a console
 * even before its Awake has run.
 */
using VallaNex;
using SimpleJson;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CustomConsole : MonoBehaviour
{
	/// <summary>
	/// Set in Awake; if it is still null, the Instance getter fills it from FindObjectOfType on
	/// first read.
	/// </summary>
	private static CustomConsole _Instance;

	public GameObject canvas;
	public Text text;
	/// <summary>
	/// Every logged row is appended here, errors already wrapped in red colour tags; Update
	/// displays only the last 150.
	/// </summary>
	[NonSerialized] public List<string> logContent = new List<string>();

	public static CustomConsole Instance
	{
		get
		{
			if (_Instance == null)
			{
				_Instance = FindObjectOfType<CustomConsole>();
			}
			return _Instance;
		}

		set
		{
			_Instance = value;
		}
	}

	private void Awake()
	{
		Instance = this;
		// Each subscription is removed again in OnDestroy, so the static events hold no handler of
		// a destroyed console.
		MultiplayerHelper.OnDisconnected += OnDisconnected;
		MultiplayerHelper.OnJoinedRoom += OnJoinedRoom;
		MultiplayerHelper.OnPlayerConnected += PlayerConnected;
		MultiplayerHelper.OnPlayerDisconnected += PlayerDisconnected;
		MultiplayerHelper.OnConnectionDropped += OnConnectionDropped;
		MultiplayerHelper.OnJoinRoomFailed += OnJoinRoomFailed;
		MultiplayerHelper.OnMasterChanged += OnMasterChanged;
		// Other devices only show the console after F1 is pressed.
		if (Backend.Instance.deviceType == Backend.DeviceType.TEST_DEVICE)
		{
			canvas.SetActive(true);
		}
	}

	private void OnDestroy()
	{
		MultiplayerHelper.OnDisconnected -= OnDisconnected;
		MultiplayerHelper.OnJoinedRoom -= OnJoinedRoom;
		MultiplayerHelper.OnPlayerConnected -= PlayerConnected;
		MultiplayerHelper.OnPlayerDisconnected -= PlayerDisconnected;
		MultiplayerHelper.OnConnectionDropped -= OnConnectionDropped;
		MultiplayerHelper.OnJoinRoomFailed -= OnJoinRoomFailed;
		MultiplayerHelper.OnMasterChanged -= OnMasterChanged;
	}

	private void PlayerConnected(MyPlayer player)
	{
		Log("Multiplayer: Player connected: " + player.ToString());
	}

	private void PlayerDisconnected(MyPlayer player)
	{
		Log("Multiplayer: Player disconnected: " + player.ToString());
	}

	private void OnJoinedRoom()
	{
		Log("Multiplayer: Joined room: " + GameRoom.CurrentRoom.ID);
	}

	private void OnDisconnected()
	{
		Debug.Log("custom console disconnect");
		Log("Multiplayer: Disconnected.");
	}

	private void OnConnectionDropped()
	{
		Log("Multiplayer: Connection dropped");
	}

	private void OnJoinRoomFailed()
	{
		Log("Multiplayer: Room join failed");
	}

	private void OnMasterChanged(MyPlayer player)
	{
		Log("Multiplayer: OnMasterChanged: " + player.ToString());
	}

	private void Update()
	{
		// F1 is checked first, so pressing both keys in one frame leaves the canvas shown.
		if (Input.GetKeyDown(KeyCode.F1))
		{
			canvas.SetActive(true);
		}
		else if (Input.GetKeyDown(KeyCode.F2))
		{
			canvas.SetActive(false);
		}
		if (canvas.activeInHierarchy)
		{
			// Clearing first means WriteLine appends only this frame's snapshot instead of growing
			// the text across frames.
			text.text = string.Empty;

			WriteLine("Version: " + Backend.Instance.MultiplayerVersion);
			if (MultiplayerHelper.IsInRoom)
			{
				WriteLine("InRoom:" + GameRoom.CurrentRoom.ID);
			}
			else if (MultiplayerHelper.IsJoiningRoom)
			{
				WriteLine("InRoom: Joining...");
			}
			else
			{
				WriteLine("InRoom: False");
			}
			WriteLine("Ping: " + MultiplayerHelper.Ping);
			WriteLine("ServerTime: " + MultiplayerHelper.ServerTime.ToString("0.00"));
			WriteLine("Player ID: " + MyPlayer.Me.ID + ", Master: " + MyPlayer.Me.IsMaster);
			WriteLine("Connection type: " + CheetahImplementation.Instance.GameConnectionType);
			WriteLine("In Custom Race: " + CustomRaceHelper.Instance.IsCustomRace);
			// A player without a Car counts as not racing, so no lap time is read.
			WriteLine("Time: " + (MyPlayer.Me.Car != null ? MyPlayer.Me.Car.lapCheck.TotalTime.ToString("0.00") : "Not in race"));
			WriteLine("AccountInUse: " + Backend.AccountInUse);
			WriteLine("LoginCheck active: " + LoginCheck.active);
			WriteLine(string.Empty);
			WriteLine("Players");
			if (GameRoom.CurrentRoom != null)
			{
				foreach (MyPlayer player in GameRoom.CurrentRoom.Players)
				{
					// The metadata is parsed from its string form into a new JsonObject, so the
					// removals and additions below only shape this displayed line.
					JsonObject playerJson = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(player.Metadata.ToString());
					playerJson.Remove("upgrades");
					playerJson.Remove("botMetadata");
					playerJson["isMaster"] = player.IsMaster;
					// Only a player with a car has this value.
					if (player.Car != null)
					{
						playerJson["useDefaultSpline"] = player.Car.aiController.useDefaultSpline;
					}
					WriteLine(playerJson.ToString());
				}
			}
			WriteLine(string.Empty);
			WriteLine("Current Room");
			if (GameRoom.CurrentRoom != null)
			{
				WriteLine(GameRoom.CurrentRoom.Metadata.ToString());
			}
			WriteLine(string.Empty);

			// With 200 rows, i runs from 50 to 199; with fewer than 150, Math.Max clamps the start
			// to 0 and all rows show.
			for (int i = Math.Max(0, logContent.Count - 150); i < logContent.Count; i++)
			{
				WriteLine(logContent[i]);
			}
		}
	}

	void WriteLine(string line)
	{
		text.text += line + "\n";
	}

	public static void LogError(string row)
	{
		Log(row, true);
	}

	/// <summary>
	/// Every row gets a real-time prefix, e.g. "12.345\tmessage". An error row goes to the Unity
	/// log without tags and is then wrapped in red for the rich-text display.
	/// </summary>
	public static void Log(string row, bool isError = false)
	{
		row = Time.realtimeSinceStartup.ToString("0.000") + "\t" + row;
		if (isError)
		{
			Debug.LogError(row);
			row = "<color=red>" + row + "</color>";
		}
		else
		{
			Debug.Log(row);
		}
		// Without a console in the scene, the row only reaches the Unity log.
		if (Instance != null)
		{
			Instance.logContent.Add(row);
		}
	}

	/// <summary>
	/// Formats first, e.g. Log("{0} of {1}", 2, 3) logs "2 of 3" with the timestamp prefix.
	/// </summary>
	public static void Log(string format, params object[] values)
	{
		Log(string.Format(format, values));
	}
}
