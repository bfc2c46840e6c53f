/*
 * Pages a clan list, ordered by rank, into a custom scroll. On enable with no data, it asks for a
 * page around the player's rank. Reaching the top or bottom of the scroll asks for the previous or
 * next page. Every request reports to HandleResponse, which writes clans into the scroll keyed by
 * rank and repositions it. isLoading stops paging requests from overlapping.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ClanBrowseController : MonoBehaviour {
	public InputField searchInput;
	public CustomScroll scroll;			//reference the custom scroll script...

	public GameObject loadingItem;

	/// <summary>
	/// Page size used for every request and for detecting the last page.
	/// </summary>
	int count = 50;
	int startRank;

	bool isLoading = false;
	bool hasMoreBefore = true;
	bool hasMoreAfter = true;

	private void Awake() {
		scroll.OnRequestMore = LoadMoreScores;
	}

    private void OnDestroy() {
		// Unhooks the callback so the scroll stops calling into a destroyed object.
		scroll.OnRequestMore = null;
    }

    private void LoadMoreScores(bool isTop) {
		if(!isLoading) {
			if(isTop && hasMoreBefore) {
				// Paging up moves back one page, floored at 0. From startRank 30 it loads from 0;
				// at 0 no request is made.
				if(startRank > 0) {
					isLoading = true;
					startRank = Mathf.Max(0, startRank - count);
				}
			}
			else if(!isTop && hasMoreAfter) {
				isLoading = true;
				// The next page starts one past the highest rank already loaded.
				startRank = scroll.ScrollDataKeysSorted.Last() + 1;
			}
			if(isLoading) {
				ClanHelper.SearchClan(string.Empty, startRank, count, HandleResponse);
				Debug.Log("Clan browse get ranks " + startRank + "-" + (startRank + count));
			}
		}
    }

	private void OnEnable() {
		if(scroll.ScrollData.Count == 0) {
			var rank = Profile.GetProfile().root.GetInt("rank", 0);
			ClanHelper.SearchClanRank(rank, count, HandleResponse);
			Debug.Log("Clan browse with rank");

		}
	}

	public void OnSearch() {
		Debug.Log("Clan Search");

		if(searchInput.text.Length > 0) {
			// A name search starts from the first rank, so no match above the browsed page is skipped.
			ClanHelper.SearchClan(searchInput.text, 0, count, HandleResponse);
		}
		else {
			// An empty search reloads the current page instead of searching.
			ClanHelper.SearchClan(string.Empty, startRank, count, HandleResponse);
		}
	}

	private void HandleResponse(Backend.JsonResponse response) {
		// Cleared before the content check, so a response without clans still allows new paging
		// requests.
		isLoading = false;
		if(response.json.ContainsKey("clans")) {
			// The server's start rank, when present, replaces the requested one. Clans are then
			// keyed with consecutive ranks from it.
			startRank = response.json.GetInt("startRank", startRank);
			var prevIndex = scroll.currentIndex;
			var rank = startRank;
			// Captured before SetData adds entries, so a full refresh happens only when the scroll
			// was empty.
			var updateAll = scroll.ScrollData.Count == 0;
			var clans = response.json.GetArray("clans");
			if(clans.Count > 0) {
				foreach(SimpleJson.JsonObject clan in clans) {

					clan["type"] = "clan"; // sets correct type

					var data = new ClanBrowseItem.ClanData();
					data.name = clan.GetString("name", string.Empty);
					data.tag = clan.GetString("tag", string.Empty);
					data.clanScore = clan.GetInt("clanScore", 0);
					data.memberCount = clan.GetInt("memberCount", 0);
					data.clanMemberMax = clan.GetInt("clanSize", 0);
					var icon = clan.GetJson("icon");
					data.bgColor = ChatItem.HexToColor(icon.GetString("color", "FF0000"));
					data.icon = MenuStateController.Instance.clanIcons[icon.GetInt("iconID", 0)];
					var clanID = clan.GetInt("id", -1);
					// Only clans with a non-negative id get a click handler that loads their
					// profile.
					if(clanID >= 0) {
						data.onClick = () => {
							Debug.Log("pressed clan button");
							ClanHelper.ListPlayers(clanID, BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL, (json) => {
								Debug.Log("clan profile info: " + json.ToString());
								ClanProfileMenuController.clanJson = json;
								MenuStateController.Instance.OpenMenu(MenuState.CLAN_PROFILE_MENU);
							}, "Loading clan profile"));
						};
					}


					scroll.SetData(rank, data);
					rank++;
				}

				// If the server reports a searched rank, the scroll jumps there and that rank
				// becomes the paging anchor. Otherwise the previous position is kept.
				var searchedRank = response.json.GetInt("searchedRank", -1);
				if(updateAll) {
					scroll.UpdateData(true);
				}
				if(searchedRank >= 0) {
					startRank = searchedRank;
					scroll.SetFirstItem(searchedRank);
				}
				else {
					scroll.SetFirstItem(prevIndex);
				}

				loadingItem.transform.SetParent(transform);
				loadingItem.SetActive(false);

				// A page shorter than count (for example 30 of 50) marks the end of the list.
				hasMoreAfter = clans.Count >= count;
			}
		}
	}


}
