/*
 * Debug screen for clan requests: every ClanHelper call reports back to HandleResponse, which
 * chooses a view by the key its reply holds. Clan replies fill the left list and then request the
 * players of the selected clan. Player replies fill the right list, and any other reply triggers a
 * fresh clan listing. Each entry carries its JSON in a TestCanvasItem, and a click selects either
 * a clan, loading its players, or a player. Update derives button availability each frame from the
 * selection and ClanHelper.LatestResponse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System;
using SimpleJson;

public class TestCanvas : MonoBehaviour
{
	public Button createButton;
	public Button leaveButton;
	public Button joinButton;
	public Button acceptButton;
	public Button kickButton;
	public Button promoteButton;
	public Text responseText;
	public Text playerText;
	public Text clanText;
	public GameObject itemTemplateLeft;
	public GameObject itemTemplateRight;
	/// <summary>
	/// Selected player entry, or null when none is selected.
	/// </summary>
	private TestCanvasItem selectedItem;
	/// <summary>
	/// A value of -1 means no clan is selected; while it is negative, HandleResponse picks the
	/// first clan listed.
	/// </summary>
	private int selectedClan = -1;

	private void Awake()
	{
		// Templates stay hidden. AddItem clones them, and ClearItems removes their siblings but
		// keeps them.
		itemTemplateLeft.SetActive(false);
		itemTemplateRight.SetActive(false);
		Backend.OnLogin += OnLogin;
	}

	private void OnDestroy()
	{
		Backend.OnLogin -= OnLogin;
	}

	private void OnLogin(bool isSuccess)
	{
		ClanHelper.Refresh(HandleResponse);
	}

	private void OnItemClicked(TestCanvasItem item)
	{
		// HandleResponse writes this type tag into the JSON before it creates the entry.
		if (item.userData.GetString("type", string.Empty) == "clan")
		{
			selectedClan = item.userData.GetInt("id", 0);
			// The old player list is cleared before the chosen clan's players are requested.
			ClearItems(false);
			ClanHelper.ListPlayers(selectedClan, HandleResponse);
		}
		else if (item.userData.GetString("type", string.Empty) == "player")
			selectedItem = item;
	}

	public void OnCreate()
	{
		Debug.Log("Create clan");
		// Example: drawing 142 with the 50 percent branch taken gives myClantest142; the number
		// ranges from 100 to 199.
		string name = "myClan";
		if (UnityEngine.Random.Range(0, 100) >= 50)
			name += "test";
		name += UnityEngine.Random.Range(100, 200); 
	}

	public void OnLeave()
	{
		Debug.Log("Leave clan");
		ClanHelper.Leave(HandleResponse);
		// The selection is cleared as soon as the request is sent, without waiting for the reply.
		selectedClan = -1;
	}

	public void OnKick()
	{
		Debug.Log("Kick player from clan");
		// Needs a selected player; the selection is dropped once the request is sent.
		ClanHelper.KickPlayer(selectedItem.userData.GetInt("id", -1), HandleResponse);
		selectedItem = null;
	}

	public void OnPromote()
	{
		Debug.Log("Promote");
		// Promote caps permissions at 10 and demote floors them at 0. For example, promoting a
		// player at 10 sends 10 again.
		ClanHelper.SetPlayerPermissions(selectedItem.userData.GetInt("id", -1), 
			Mathf.Min(10, selectedItem.userData.GetInt("permissions", 0) + 1), HandleResponse);
		selectedItem = null;
	}

	public void OnDemote()
	{
		Debug.Log("Demote");
		ClanHelper.SetPlayerPermissions(selectedItem.userData.GetInt("id", -1), 
			Mathf.Max(0, selectedItem.userData.GetInt("permissions", 0) - 1), HandleResponse);
		selectedItem = null;
	}

	public void OnJoin()
	{
		Debug.Log("Join clan");
		ClanHelper.Join(selectedClan, HandleResponse);
	}

	public void OnRefresh()
	{
		Debug.Log("Refresh");
		ClanHelper.Refresh(HandleResponse);
	}

	public void OnSearch()
	{
		Debug.Log("Search");
		ClanHelper.SearchClan("test", 0, 50, HandleResponse);
	}

	private void HandleResponse(Backend.JsonResponse response)
	{
		if (response.json.ContainsKey("clans"))
		{
			ClearItems(true);
			var clans = response.json.GetArray("clans");
			foreach (JsonObject clan in clans)
			{
				clan["type"] = "clan";
				string name = clan.GetString("name", string.Empty);
				string isMyClan = string.Empty;
				// Marks the clan whose id matches clanId in the latest ClanHelper reply.
				if (clan.GetInt("id", 0) == ClanHelper.LatestResponse.GetInt("clanId", -1))
					isMyClan = " (My clan!)";
				// Example: name Foo, score 12, own clan and description bar give "Foo (12) (My
				// clan!) [bar]".
				AddItem(name + " (" + clan.GetInt("clanScore", 0) + ")" + isMyClan + " [" + clan.GetString("description", string.Empty) + "]", clan, true);
				if (selectedClan < 0)
					selectedClan = clan.GetInt("id", 0);
			}
			ClearItems(false);
			// A clan id of 0, the GetInt default, is not treated as a selection.
			if (selectedClan > 0)
			{
				ClanHelper.ListPlayers(selectedClan, HandleResponse);
			}
		}
		else if (response.json.ContainsKey("players"))
		{
			ClearItems(false);
			var users = response.json.GetArray("players");
			foreach (JsonObject user in users)
			{
				user["type"] = "player";
				string name = user.GetString("username", string.Empty);
				int rank = user.GetInt("rank", 0);
				int permissions = user.GetInt("permissions", 0);
				string isMe = string.Empty;
				// The player is flagged as the local user when its device matches the backend's
				// device.
				if (user.GetString("device", string.Empty) == Backend.Instance.myDevice)
					isMe = " (ME!)";
				AddItem(name + ": " + rank + " (" + permissions + ")" + isMe, user, false);
			}
		}
		else
		{
			// A reply with neither key clears the clan list and requests the first 50 clans, and
			// that reply returns here.
			ClearItems(true);
			ClanHelper.ListClans(0, 50, HandleResponse);
		}
		// The raw reply JSON is shown whichever branch ran.
		responseText.text = response.json.ToString();
	}

	private void AddItem(string text, JsonObject data, bool isLeft)
	{
		GameObject template = isLeft ? itemTemplateLeft : itemTemplateRight;
		var newEntry = Instantiate(template, template.transform.parent);
		var item = newEntry.GetComponent<TestCanvasItem>();
		item.userData = data;
		var button = newEntry.GetComponent<Button>();
		// Drops any runtime listeners before binding the click to this entry.
		button.onClick.RemoveAllListeners();
		button.onClick.AddListener(() => OnItemClicked(item));
		// Passing true lets the search reach the clone's text while it is still inactive.
		newEntry.GetComponentInChildren<Text>(true).text = text;
		newEntry.SetActive(true);
	}

	private void ClearItems(bool isLeft)
	{
		GameObject template = isLeft ? itemTemplateLeft : itemTemplateRight;
		var toDestroy = new List<GameObject>();
		// Siblings are collected first and destroyed afterwards, so the hidden template stays in
		// place.
		foreach(Transform t in template.transform.parent)
		{
			if (t.gameObject != template)
				toDestroy.Add(t.gameObject);
		}
		foreach (var obj in toDestroy)
			Destroy(obj);
	}

	private void Update()
	{
		// Set to -1 when no player entry is selected.
		int selectedPlayer = selectedItem != null ? selectedItem.userData.GetInt("id", -1) : -1;
		bool isPlayerInClan = ClanHelper.LatestResponse.GetBool("isPlayerInClan", false);
		bool isPlayerAdmin = ClanHelper.LatestResponse.GetBool("isPlayerAdmin", false);
		// The selected clan counts as mine only if the player is in a clan and the clanId matches.
		bool isMyClan = isPlayerInClan && selectedClan == ClanHelper.LatestResponse.GetInt("clanId", 0);
		bool isMe = selectedPlayer == Profile.GetProfile().root.GetInt("id", 0);
		// Kick, accept and promote share one rule: a selected player with a positive id, other
		// than me, in my clan.
		kickButton.interactable = !isMe && isMyClan && selectedPlayer > 0;
		acceptButton.interactable = !isMe && isMyClan && selectedPlayer > 0;
		promoteButton.interactable = !isMe && isMyClan && selectedPlayer > 0;
		// Joining needs no current clan and a selected clan id above 0.
		joinButton.interactable = !isPlayerInClan && selectedClan > 0;
		createButton.interactable = !isPlayerInClan;
		leaveButton.interactable = isPlayerInClan;
		playerText.text = "player: " + selectedPlayer;
		clanText.text = "clan: " + selectedClan;
	}
}
