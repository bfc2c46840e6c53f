/*
 * Runs the custom-race room browser. It polls the room list every two seconds and keeps one
 * RoomItemHelper per room ID. Update sends GetRoomList only when no request is pending.
 * OnRoomsUpdated clears that pending state, ignores lists for a region other than the current
 * filter, and then adds, refreshes or destroys entries to match MultiplayerHelper.Rooms. The
 * region filter is saved in CloudPlayerPrefs and copied into MultiplayerHelper.CurrentRegion on
 * enable and on each change, after the shown rooms are cleared.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using System.Linq;
using System.Collections.Generic;

public class RoomMenuController : BaseMenuController 
{
	public Transform itemRoot;
	public GameObject roomPrefab;
	public Transform topBar;
	public TextMeshProUGUI infoLabel;
	public Transform loadingIcon;
	public GameObject connectingRoot;
	public GameObject normalRoot;
	public MyDropDown dropDownFilter;
	/// <summary>
	/// Keyed by room ID. It holds the entries created under itemRoot that are still alive.
	/// </summary>
	private Dictionary<string, RoomItemHelper> roomItems = new Dictionary<string, RoomItemHelper>();
	/// <summary>
	/// Set from a GetRoomList request until OnRoomsUpdated fires. While set, the poll timer stops,
	/// so requests never overlap.
	/// </summary>
	private bool updatingRooms;
	private float roomUpdateTimer;
	public static string CustomRaceRegion
	{
		get
		{
			// Falls back to the closest region, upper-cased, when no filter has been saved.
			return CloudPlayerPrefs.Instance.GetString("customRaceFilter", RegionSelector.ClosestRegion.ToUpper());
		}
		private set
		{
			CloudPlayerPrefs.Instance.SetString("customRaceFilter", value.ToUpper());
		}
	}

	public void Awake()
	{
		// Options are upper-cased so they compare equal to the stored filter.
		dropDownFilter.CreateItems(RegionSelector.AvailableRegions.Select((s) => s.ToUpper()).ToArray(), CustomRaceRegion);
		dropDownFilter.onValueChanged += OnFilter;
		// This handler stays subscribed while the object is disabled, so OnRoomsUpdated checks
		// activeInHierarchy itself.
		MultiplayerHelper.OnRoomsUpdated += OnRoomsUpdated;
	}

	public void OnEnable()
	{
		infoLabel.text = I2.Loc.ScriptLocalization.Get("SEARCHING_FOR_ROOMS");
		loadingIcon.gameObject.SetActive(true);
		connectingRoot.SetActive(false);
		normalRoot.SetActive(true);

		ClearRooms();
		SelectTab(0);
		MultiplayerHelper.CurrentRegion = CustomRaceRegion;
	}

	private void OnDestroy()
	{
		MultiplayerHelper.OnRoomsUpdated -= OnRoomsUpdated;
	}

	public void OnFilter(string filter)
	{
		Debug.Log(filter + " - " + CustomRaceRegion);
		// Picking the region that is already selected keeps the current list.
		if (filter != CustomRaceRegion)
		{
			ClearRooms();
			CustomRaceRegion = filter;
			MultiplayerHelper.CurrentRegion = filter;
		}
	}

	public override void Update()
	{
		base.Update();
		// Spins the loading icon at 270 degrees per second.
		loadingIcon.Rotate(new Vector3(0, 0, -Time.deltaTime * 270));
		if (roomItems.Count == 0)
		{
			loadingIcon.gameObject.SetActive(true);
			infoLabel.text = I2.Loc.ScriptLocalization.Get("SEARCHING_FOR_ROOMS");
		}
		else
		{
			loadingIcon.gameObject.SetActive(false);
			infoLabel.text = I2.Loc.ScriptLocalization.Get("AVAILABLE_ROOMS");
		}

		if (!updatingRooms)
		{
			// At 60 fps the timer reaches 2 after about 120 frames. One request is then sent and
			// the timer restarts from zero.
			roomUpdateTimer += Time.deltaTime;
			if (roomUpdateTimer >= 2)
			{
				Debug.Log("refresh rooms");
				roomUpdateTimer = 0;
				MultiplayerHelper.GetRoomList();
				updatingRooms = true;
			}
		}
	}

	private void ClearRooms()
	{
		foreach (var item in roomItems)
		{
			Destroy(item.Value.gameObject);
		}

		roomItems.Clear();

		// Also empties the shared room list, so stale rooms from the previous region are not shown
		// again.
		MultiplayerHelper.Rooms.Clear();
	}

	IEnumerator EnableRoom(RoomItemHelper room)
	{
		// New entries appear 0.2 seconds after creation. The null check covers an entry destroyed
		// during the wait.
		yield return new WaitForSeconds(0.2f);
		if (room != null)
		{
			room.gameObject.SetActive(true);
		}
	}

	public void OnRoomsUpdated(string region)
	{
		// Cleared before any other check, so polling resumes even when this list is rejected.
		updatingRooms = false;
		if (this.gameObject.activeInHierarchy)
		{
			if (region != CustomRaceRegion)
			{
				Debug.LogError("received room list for old region, from: " + region + "cs region: " + CustomRaceRegion);
				return;
			}
			// Starts with every known ID. Each ID found in the new list is removed, so the IDs
			// left at the end are rooms that vanished.
			List<string> toRemove = new List<string>(roomItems.Keys);
			Debug.Log("Found rooms: " + toRemove.Count);
			foreach (GameRoom room in MultiplayerHelper.Rooms)
			{
				RoomItemHelper helper = null;
				if (!roomItems.ContainsKey(room.ID))
				{
					helper = Instantiate(roomPrefab).GetComponent<RoomItemHelper>();
					helper.transform.SetParent(itemRoot, false);
					roomItems[room.ID] = helper;
					
					// Hidden at creation and shown later by EnableRoom.
					helper.gameObject.SetActive(false);
					StartCoroutine(EnableRoom(helper));
				}
				else
				{
					helper = roomItems[room.ID];
				}

				helper.SetInfo(room);
				toRemove.Remove(room.ID);
			}

			foreach (var item in toRemove)
			{
				Destroy(roomItems[item].gameObject);
				roomItems.Remove(item);
			}
		}
	}

	public override void OnBackButton()
	{
		base.OnBackButton();
		MultiplayerHelper.Disconnect();
	}

	public void OnCreateRoom()
	{
		MenuStateController.Instance.OpenMenu(MenuState.CREATE_ROOM);
	}

	void SelectTab(int index)
	{
		// Only the first two children of topBar are treated as tabs. The selected one turns white
		// and the other grey, and then each button refreshes its colors.
		for (int i = 0; i < 2; ++i)
		{
			bool selected = index == i;

			var bi = topBar.GetChild(i).GetComponent<ButtonHelper>();
			topBar.GetChild(i).GetComponent<TextMeshProUGUI>().color = selected ? new Color(1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f);
			bi.UpdateColors();
		}
	}
}
