/*
 * Runs the custom-race lobby screen. Each frame, Update sets the button states and info line and
 * fills the player slots. It then copies the room's metadata into the lap count, settings,
 * password prefs and selected level, and keeps the chat tied to the room. Leaving raises
 * OnCustomRaceEnd, returns to the join/create menu, leaves the chat channel and disconnects.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using I2.Loc;

public class CustomRaceController : BaseMenuController
{
	public static event System.Action OnCustomRaceEnd;

	public TMPro.TextMeshProUGUI infoText;
	public List<CustomRacePlayerItem> items = new List<CustomRacePlayerItem>();
	public TMPro.TextMeshProUGUI playerCount;
	public Button settingsButton;
	public Button readyButton;
	public Button garageButton;

	public CustomRaceSettingsButton customSettingsButton;
	public Sprite randomTrackIcon;

	public MenuChatController chatController;

	private void OnEnable()
	{
		// Opening the lobby without joining or being in a room goes straight back, which also
		// disconnects. Outside a custom race, the chat is cleared and its channel reset.
		if (!(MultiplayerHelper.IsJoiningRoom || MultiplayerHelper.IsInRoom || MultiplayerHelper.IsInRoom)) {
			this.OnBackButton ();
		} else if(!CustomRaceHelper.Instance.IsCustomRace) {
			chatController.ClearMessages ();
			chatController.SetChannel (string.Empty);
		}
	}

    public override void Update()
	{
		base.Update();

		// Ready needs at least two players and a room that is not all ready. Settings are limited
		// to the master, and only before they mark themselves ready.
		readyButton.interactable = MultiplayerHelper.IsInRoom && !GameRoom.CurrentRoom.IsAllReadyForCustomRace && GameRoom.CurrentRoom.PlayerCount > 1;
		settingsButton.interactable = MultiplayerHelper.IsInRoom && !GameRoom.CurrentRoom.IsAllReadyForCustomRace && MyPlayer.Me.IsMaster && !MyPlayer.Me.IsReadyForCustomRace;

		// Priority of the info line: joining message first, then the start countdown, then the
		// room name with a red "race in progress" tag when the room is closed.
		if (MultiplayerHelper.IsJoiningRoom) {
			infoText.text = ScriptLocalization.Get ("JOINING_ROOM");
		} else if (CustomRaceHelper.Instance.StartGameTimer > 0) {
			infoText.text = ScriptLocalization.Get ("GAME_STARTS") + " " + CustomRaceHelper.Instance.StartGameTimeLeft.ToString ("0.00");
		} else {
			var racing = string.Empty;
			if (!GameRoom.CurrentRoom.IsOpen) {
				racing = " <size=24><color=red>(" + ScriptLocalization.Get ("RACE_IN_PROGRESS").ToUpper() + ")</color></size>";
			}
			infoText.text = GameRoom.CurrentRoom.FriendlyName + racing;
		}

		// Sorting by ID gives each player a stable slot. Slots beyond the player count, or all
		// slots while joining, are hidden.
		var players = GameRoom.CurrentRoom.Players.OrderBy (p => p.ID).ToList();

		for (int i = 0; i < this.items.Count; i++) {
			if (i < players.Count && !MultiplayerHelper.IsJoiningRoom && MultiplayerHelper.IsInRoom) {
				this.items [i].gameObject.SetActive (true);
				this.items [i].SetInfo (players [i]);
			} else {
				this.items [i].gameObject.SetActive (false);
			}
		}

		// UPDATE SETTINGS
		if (GameRoom.CurrentRoom.Metadata.ContainsKey ("scene") && !string.IsNullOrEmpty(GameRoom.CurrentRoom.Metadata.GetString ("scene"))) {
			// Level track
			var sceneName = GameRoom.CurrentRoom.Metadata.GetString("scene");
			var isRandom = GameRoom.CurrentRoom.Metadata.GetBool ("isRandom");
			var trackName = ScriptLocalization.Get("RANDOM_TRACK");
			var password = GameRoom.CurrentRoom.Metadata.GetString("password");
			Sprite levelIcon = null;

			// A random track uses the generic label and randomTrackIcon. A fixed one uses the
			// localized levelID and the level's own sprite.
			if(!isRandom) {
				var level = LevelManager.Instance.GetLevel(sceneName);
				trackName = ScriptLocalization.Get(level.levelID);
				levelIcon = level.Sprite;
			} else {
				levelIcon = randomTrackIcon;
			}
			// Lap count
			var laps = GameRoom.CurrentRoom.Metadata.GetInt ("laps");
			// The room's lap count overrides the global setting every frame, so all clients race
			// the room's value.
			GameManager.GlobalSettings.LapCount = laps;
			// UPDATE UI
			customSettingsButton.settingsText.text = trackName;
			customSettingsButton.lapCount.text = "Laps:\n<size=30>" + laps.ToString() + "</size>";
			customSettingsButton.levelImage.sprite = levelIcon;
			SettingsManager.Instance.Find ("customRaceMaxPlayers").SetValue (GameRoom.CurrentRoom.MaxPlayers);
			SettingsManager.Instance.Find ("customRaceLapCount").SetValue (laps);

			CloudPlayerPrefs.Instance.SetString("roomPassword", password);
			// Set to 1 when the room has a non-empty password, otherwise 0.
			CloudPlayerPrefs.Instance.SetInt("useRoomPassword", string.IsNullOrEmpty(password) ? 0 : 1);

			// UPDATE level
			if (isRandom) {
				LevelManager.Instance.SetRandomLevel ();
			} else if (!string.IsNullOrEmpty (sceneName)) {
				LevelManager.Instance.SetSelectedLevel (sceneName);
			}
		}

		playerCount.text = ScriptLocalization.Get("PLAYERS") + ": " + GameRoom.CurrentRoom.Players.Count + "/" + GameRoom.CurrentRoom.MaxPlayers;

		if (MultiplayerHelper.IsInRoom) {
			this.chatController.channelID = GameRoom.CurrentRoom.ID;
			// Called every frame, so the chat is joined to the room ID as soon as the room is
			// entered.
			ChatController.Instance.ConnectIfNeeded (new string[] { GameRoom.CurrentRoom.ID });
		}
	}

	public void OnReadyButton()
	{
		MyPlayer.Me.IsReadyForCustomRace = !MyPlayer.Me.IsReadyForCustomRace;
	}

	public void OnSettingsButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.CREATE_ROOM);
	}

	public void OnGarageButton() 
	{
		MenuStateController.Instance.OpenMenu(MenuState.GARAGE);
	}

	/// <summary>
	/// Order matters: listeners are told first, then the menu changes, and the chat channel is left
	/// before the multiplayer connection is dropped.
	/// </summary>
	public override void OnBackButton()
	{
		if (OnCustomRaceEnd != null) {
			OnCustomRaceEnd ();
		}

		Debug.Log ("custom race back button");

		MenuStateController.Instance.OpenMenu (MenuState.JOIN_CREATE);

		VallaNex.ChatClient.Instance.LeaveRoom (this.chatController.channelID);
		MultiplayerHelper.Disconnect();
	}
}
