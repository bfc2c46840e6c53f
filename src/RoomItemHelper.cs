/*
 * Drives one entry in the custom-race room list. SetInfo copies a GameRoom into the name and
 * player labels, the lock icon and the button state. OnJoin, wired to the entry's button, checks
 * the stored room in order: it must be open, the local player must not be kicked, the room must
 * not be full, and any password must match. A successful join calls JoinRoom with the saved region
 * filter and then opens the custom-race lobby menu.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RoomItemHelper : MonoBehaviour 
{
	public Text friendlyName;
	public TextMeshProUGUI players;
	public GameObject lockIcon;
	public GameRoom roomInfo;

	public void OnJoin()
	{
		// A room that is not open does nothing here. SetInfo also makes its button
		// non-interactable.
		if (roomInfo.IsOpen)
		{
			if (roomInfo.IsPlayerKicked(MyPlayer.Me))
			{
				PopupController.Instance.ShowPlainText("Cannot join room", "You are banned from room.", null, true);
			}
			else
			{
				if (roomInfo.PlayerCount < roomInfo.MaxPlayers)
				{
					if (!string.IsNullOrEmpty(roomInfo.Password))
					{
						// The join waits for the popup callback. It runs only when the popup
						// closes with ok and the typed text equals the room password exactly.
						PopupController.Instance.ShowInput("Room is locked!", "Enter room password:", delegate(bool ok)
						{
							if(ok)
							{
								if(PopupController.LastInput == roomInfo.Password)
								{
									MultiplayerHelper.JoinRoom(RoomMenuController.CustomRaceRegion, roomInfo.ID);
									MenuStateController.Instance.OpenMenu(MenuState.CUSTOMRACE_LOBBY);
								}
								else
								{
									PopupController.Instance.ShowPlainText("Error!", "Invalid password!", null, true);
								}
							}
						});
					}
					else
					{
						MultiplayerHelper.JoinRoom(RoomMenuController.CustomRaceRegion, roomInfo.ID);
						MenuStateController.Instance.OpenMenu(MenuState.CUSTOMRACE_LOBBY);
					}
				}
				else
				{
					PopupController.Instance.ShowPlainText("Cannot join room", "Room is full", null, true);
				}
			}
		}
	}

	public void SetInfo(GameRoom room)
	{
		roomInfo = room;
		// Shows current and maximum players, for example "3/8".
		players.text = room.PlayerCount + "/" + room.MaxPlayers;
		// A room in progress gets the localized, upper-cased in-progress tag after its name.
		friendlyName.text = room.FriendlyName + (room.IsOpen ? string.Empty : " (" + I2.Loc.ScriptLocalization.Get("RACE_IN_PROGRESS").ToUpper() + ")");
		// The lock icon appears for any non-empty password.
		lockIcon.SetActive(room.Password.Length > 0);
		GetComponent<Button>().interactable = room.IsOpen;
	}
}
