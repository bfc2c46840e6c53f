/*
 * Shows one clan's profile from the static clanJson, which ClanBrowseController sets before
 * opening this menu. OnEnable fills the header, rebuilds the member rows and then sets the join
 * and leave buttons from GetClanStatus. GetClanStatus compares clanJson with
 * ClanHelper.LatestResponse and the player's own profile id. RemovePlayer edits the same static
 * object, so a later OnEnable shows the change.
 */
using SimpleJson;
using UnityEngine;
using UnityEngine.UI;

public class ClanProfileMenuController : BaseMenuController{

	/// <summary>
	/// Must be set before the menu is enabled, because OnEnable and GetClanStatus read it without a
	/// null check.
	/// </summary>
	public static JsonObject clanJson = null;

	public enum ClanStatus {
		CAN_JOIN,
		CLAN_FULL,
		ALREADY_IN_CLAN,
		MY_OWN_CLAN,
	}

	public Image iconBG;
	public Image icon;
	public TMPro.TextMeshProUGUI clanName;
	public TMPro.TextMeshProUGUI clanTag;
	public TMPro.TextMeshProUGUI memberText;
	public TMPro.TextMeshProUGUI clanScore;
	public TMPro.TextMeshProUGUI clanAvgRank;

	public Transform memberRoot;
	public GameObject clanMemberItemPrefab;


	public GameObject joinButton;
	public GameObject leaveButton;

	// Use this for initialization
	private void Start () {

	}

	// Update is called once per frame
	new void Update () {
		base.Update();
	}

	/// <summary>
	/// Removes only the first entry whose id matches; the loop stops right after removal. Entries
	/// without an id count as id 0.
	/// </summary>
	public static void RemovePlayer(int id) {
		var members = clanJson.GetArray("players");
		Debug.Log("array" + members.ToString());
		for (int i = 0; i < members.Count; i++) {
			var m = (JsonObject)members[i];
			if(m.GetInt("id", 0) == id) {
				members.Remove(m);
				Debug.Log("removed player from list");
				break;
			}
		}
	}

	/// <summary>
	/// The checks run in order: own clan, then already in another clan, then full, then joinable.
	/// Membership counts only if this player's entry in the latest clan response has positive
	/// permissions.
	/// </summary>
	public ClanStatus GetClanStatus() {
		var clanID = clanJson.GetInt("clanId", 0);
		var activeClanID = ClanHelper.LatestResponse.GetInt("clanId", 0);
		var playerInClan = ClanHelper.LatestResponse.GetBool("isPlayerInClan", false);
		var permissions = 0;
		if(playerInClan) {
			var members = ClanHelper.LatestResponse.GetArray("members");
			for(int i = 0; i < members.Count; i++) {
				var member = (JsonObject)members[i];
				var memberID = member.GetInt("player", 0);
				var myID = Profile.GetProfile().root.GetInt("id", 0);
				// Both ids must be positive, so missing ids, read as 0, never match.
				if(memberID > 0 && myID > 0 && memberID == myID) {
					permissions = member.GetInt("permissions", 0);
					break;
				}
			}
		}
		if(playerInClan && clanID > 0 && activeClanID > 0 && clanID == activeClanID && permissions > 0) {
			return ClanStatus.MY_OWN_CLAN;
		}
		else if(playerInClan && permissions > 0) {
			return ClanStatus.ALREADY_IN_CLAN;
		}
		else if(clanJson.GetInt("memberCount", 0) >= clanJson.GetInt("clanSize", 0)) {
			return ClanStatus.CLAN_FULL;
		}
		return ClanStatus.CAN_JOIN;
	}

	private void OnEnable() {
		Debug.Log(ClanProfileMenuController.clanJson);
		clanName.text = clanJson.GetString("name", string.Empty);
		clanTag.text = Utils.GetTag(clanJson.GetString("tag", string.Empty));
		clanScore.text = MyExtensions.GetString(clanJson, "clanScore", string.Empty);
		clanAvgRank.text = MyExtensions.GetInt(clanJson, "avgRank", 0).ToString();

		var icon = clanJson.GetJson("icon");
		iconBG.color = ChatItem.HexToColor(icon.GetString("color", "FF0000"));
		this.icon.sprite = MenuStateController.Instance.clanIcons[icon.GetInt("iconID", 0)];

		var players = clanJson.GetArray("players");
		memberText.text = I2.Loc.ScriptLocalization.Get("MEMBERS") + ": " + clanJson.GetInt("memberCount", 0) + " / " + clanJson.GetString("clanSize", string.Empty);

		// Old rows are collected and destroyed so that re-enabling the menu does not duplicate
		// members.
		var children = new System.Collections.Generic.List<GameObject>();
		for(int i = 0; i < memberRoot.childCount; i++) {
			children.Add(memberRoot.GetChild(i).gameObject);
		}

		for(int i = 0; i < children.Count; i++) {
			Destroy(children[i]);
		}

		for(int i = 0; i < players.Count; i++) {
			var player = (JsonObject)players[i];
			// Only players with positive permissions are listed; permissions of 10 or more add the
			// Admin label.
			if(player.GetInt("permissions", 0) > 0) {

				var obj = Instantiate(clanMemberItemPrefab);
				obj.transform.SetParent(memberRoot, false);
				var cm = obj.GetComponent<ClanMemberItemController>();
				cm.playerName.text = clanTag.text + " " + player.GetString("username", "Player");
				if(player.GetInt("permissions", 0) >= 10) {
					cm.playerName.text += " (Admin)";
				}
				cm.rank.text = player.GetString("rank", "0");
				// Copied into a local so each row's click handler keeps its own device.
				var playerDevice = player.GetString("device", string.Empty);
				cm.onClick = () => {
					Backend.Instance.GetPlayerProfile(playerDevice, BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL, (json) => {
						if(playerDevice == Backend.Instance.myDevice) {
							// Selecting your own device clears ProfileToShow so the profile menu
							// shows your own profile.
							ProfileData.ProfileToShow = null; // we wanna see own profile, reset if we previously saw someone elses
						}
						else {
							JsonObject playerProfile = json.GetJson("profile");
							// Copies economy.xp into exp before the Profile is built from this
							// JSON.
							playerProfile["exp"] = (playerProfile.GetJson("economy").GetJson("xp"));
							ProfileData.ProfileToShow = new Profile(playerProfile);
						}
						MenuStateController.Instance.OpenMenu(MenuState.PROFILE);
					}, I2.Loc.ScriptLocalization.Get("LOADING_PROFILE")));
				};
				Profile.GetProfilePic(player.GetString("facebook", string.Empty), player.GetString("social", string.Empty), (sprite) => {
					// The row may be destroyed before the picture arrives; Unity's null comparison
					// on cm catches that.
					if(sprite != null && cm != null) cm.profileIcon.sprite = sprite;
				}, ProfilePictureSize.SMALL);
			}
		}

		var joinable = GetClanStatus();

		// Join stays visible for full clans too; only membership hides it.
		joinButton.SetActive(joinable == ClanStatus.CAN_JOIN || joinable == ClanStatus.CLAN_FULL);
		leaveButton.SetActive(joinable == ClanStatus.MY_OWN_CLAN);
	}

	public override void OnBackButton() {
		base.OnBackButton();
	}

	public void OnRequestToJoin() {
		Debug.Log("request to join clan");
		Debug.Log("Join clan");
		ClanHelper.Join(clanJson.GetInt("clanId", 0), BackendHelper.Create(BackendHelper.PopupSettings.LOADING, (json) => {
			PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("JOIN_CLAN"), I2.Loc.ScriptLocalization.Get("REQUEST_SENT"));
			// Hides join after the request succeeds so it cannot be sent twice.
			joinButton.SetActive(false);
		}));
	}

	/// <summary>
	/// Leaves only after confirmation. On success the buttons are swapped, and closing the message
	/// goes back.
	/// </summary>
	public void OnLeaveClan() {
		PopupController.Instance.ConfirmationPopup(I2.Loc.ScriptLocalization.Get("LEAVE_CLAN"), I2.Loc.ScriptLocalization.Get("LEAVE_CLAN_CONFIRM"), (confirmOk) => {
			if(confirmOk) {
				Debug.Log("leave clan");
				ClanHelper.Leave(BackendHelper.Create(BackendHelper.PopupSettings.LOADING, (json) => {
					PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("LEAVE_CLAN"), I2.Loc.ScriptLocalization.Get("LEFT_CLAN"), (ok) => {
						OnBackButton();
					});
					leaveButton.SetActive(false);
					joinButton.SetActive(true);
				}));
			}
		});
	}

}
