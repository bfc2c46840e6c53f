/*
 * Room settings screen. Its confirm button reads "OK" when already in a room and "Create room"
 * otherwise. Confirming opens the lobby and joins a new room if none is joined. Closing raises
 * OnSettingsClosed.
 */
using UnityEngine;
using I2.Loc;

public class RoomCreateController : BaseMenuController 
{
	public static event System.Action OnSettingsClosed;

	public TMPro.TextMeshProUGUI buttonText;

	void Start () {
		
	}

	private void OnEnable()
	{
		if (MultiplayerHelper.IsInRoom) {
			buttonText.text = ScriptLocalization.Get("OK");
		} else {
			buttonText.text = ScriptLocalization.Get("CREATE_ROOM");
		}
	}

	void OnDisable() {
		if (OnSettingsClosed != null) {
			OnSettingsClosed ();
		}
	}

	public void OnTrackButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.TRACK_SELECT);
	}

	public void OnCreateRoom() 
	{
		MenuStateController.Instance.OpenMenu(MenuState.CUSTOMRACE_LOBBY);
		if (!MultiplayerHelper.IsInRoom) 
		{
			// The room name is the timestamp followed by the profile id, so timestamp 123 and id
			// 45 give "12345".
			MultiplayerHelper.JoinRoom(RoomMenuController.CustomRaceRegion, Utils.Timestamp().ToString() + Profile.GetProfile().root.GetInt("id"));
		}
	}
}
