/*
 * Drives the menu UI as a tree of LinkedMenuItem nodes. InitMenu builds the tree once, Start maps
 * each MenuState to its GameObject, and the static MenuRoot points at the node now shown.
 * OpenMenu(MenuState) resolves the target node in order: a child of the current node, then an
 * ancestor, then a new fallback node. The private OpenMenu(GameObject, MenuState) then updates the
 * bars, the garage render and the tabs. It animates the current menu out and, in its callback,
 * animates the new one in. isOpening blocks further opens until AnimateIn reports back or Update's
 * 0.5 second timer expires.
 */
using UnityEngine;
using System.Collections.Generic;
using I2.Loc;
using VallaNex;
using VallaNex.Easing;
using UnityEngine.UI;

public class MenuStateController : MonoBehaviour 
{
	/// <summary>
	/// Reading this consumes the flag: the first read after a press returns true and clears it, so
	/// any later reader sees false until OnBackButtonPressed runs again.
	/// </summary>
	public static bool BackButtonPressed
	{
		get
		{
			if(_backButtonPressed)
			{
				_backButtonPressed = false;
				return true;
			}
			return false;
		}

		private set
		{
			_backButtonPressed = value;
		}
	}

	static bool _backButtonPressed = false;
	/// <summary>
	/// Start shows the popup matching this value once, then resets it to NONE.
	/// </summary>
	public static MenuPopup popupType = MenuPopup.NONE;

	public enum MenuPopup {NONE, DISCONNECT, RANK_PENALTY, ERROR}
    
	public static MenuStateController Instance = null;

	public GameObject mainMenu;
	public GameObject singleMenu;
	public GameObject multiMenu;
	public GameObject garage;
	public GameObject upgrade;
	public GameObject paint;
	
	public GameObject options;
	
	public GameObject timeTrial;
	public GameObject singleRace;
	public GameObject singleRaceOptions;
	
	public GameObject careerMenu;
	public GameObject careerPage;

	public GameObject profile;
	public GameObject topPlayers;
	public GameObject leaderboards;
	
	public GameObject trackSelect;
	
	public GameObject joinCreate;
	public GameObject createRoom;
	public GameObject shop;
	
	public GameObject loading;

	public GameObject dailyChallenge;
	
	public GameObject matchmaking;
	public GameObject customRaceLobby;

	public GameObject leagueView;
	public GameObject chestUpgradeView;

	/// <summary>
	/// OpenMenu checks only whether a state is a key here: listed states slide the top and bottom
	/// bars away and show the titled top bar window instead.
	/// </summary>
	public static Dictionary<MenuState, bool> separateWindows = new Dictionary<MenuState, bool>();
	public static Dictionary<MenuState, bool> rootTabs = new Dictionary<MenuState, bool>();
	/// <summary>
	/// A state that is a key here shows the 3D garage render instead of BG (UpdateGarageRender) and
	/// makes IsGarage return true.
	/// </summary>
	public static Dictionary<MenuState, bool> garageMenus = new Dictionary<MenuState, bool>();

	public GameObject messageView;

	public GameObject clanMenu;
	public GameObject clanProfileMenu;

	public GameObject clanRequests;

	public GameObject accountSelect;

	public GameObject empty;

	public ActionHandler actionHandler;
	private ActionHandler topBarActions;

	public GameObject topBar;
	public GameObject topBarWindow;
	public GameObject bottomBar;
	public GameObject BG;
	public MenuTabController tabController;
	public GameObject garageRender;
	public Camera uiCamera;

	public RaceRewardsController rewardsController;

	public List<Sprite> clanIcons = new List<Sprite>();

	public List<Color> clanBGColors = new List<Color>();

	public static event System.Action<MenuState> OnOpenMenu;

	public static event System.Action OnCustomRaceBegin;

	/// <summary>
	/// Filled in Start; every state that reaches the private OpenMenu, CloseCurrent or ForceLoading
	/// needs an entry, or the lookup throws KeyNotFoundException.
	/// </summary>
	Dictionary<MenuState, GameObject> menus = new Dictionary<MenuState, GameObject>();

	/// <summary>
	/// Despite the name, this is the node currently shown; following its prev chain gives the back
	/// path.
	/// </summary>
	public static LinkedMenuItem MenuRoot;

	/// <summary>
	/// These node references are kept so code can jump straight to them, as OpenCup does with
	/// career.
	/// </summary>
	public static LinkedMenuItem multiPlayer { get; private set; }
	public static LinkedMenuItem career { get; private set; }
	public static LinkedMenuItem accountSelection { get; private set; }

	/// <summary>
	/// Static, so it outlives this component; once true, InitMenu never runs again and MenuRoot
	/// keeps the node it last held.
	/// </summary>
	public static bool init = false;
	/// <summary>
	/// Set elsewhere; Update handles it once, enabling the camera and opening the first menu.
	/// </summary>
	public static bool initMainMenu = false;

	/// <summary>
	/// True from the start of an open until AnimateIn calls back or openingTimer passes 0.5
	/// seconds; CanOpen and the private OpenMenu refuse while it is set.
	/// </summary>
	private bool isOpening;

	/// <summary>
	/// Hides the background, camera and main menu until Start or Update decides what to show, then
	/// builds the tree.
	/// </summary>
	void Awake()
	{
		MenuStateController.Instance = this;
		BG.SetActive(false);
		uiCamera.enabled = false;

        mainMenu.SetActive(false);

        InitMenu();

		// Bar animations get their own ActionHandler so ClearActions in OpenTopBar and CloseTopBar
		// only cancels bar tweens.
		topBarActions = gameObject.AddComponent<ActionHandler>();
	}

	/// <summary>
	/// Only separateWindows is cleared first; garageMenus and rootTabs rely on the init guard,
	/// since Dictionary.Add throws on a duplicate key.
	/// </summary>
	void InitMenu()
	{
		if (init) return;
			
		init = true;
		#region _separatedMenus
		separateWindows.Clear();
    	separateWindows.Add(MenuState.CLAN_PROFILE_MENU, false);
		separateWindows.Add(MenuState.PROFILE, false);
		separateWindows.Add(MenuState.TIME_TRIAL, false);
		separateWindows.Add(MenuState.SINGLE_RACE, false);
		separateWindows.Add(MenuState.LEADERBOARDS, false);
		separateWindows.Add(MenuState.SHOP, true);
		separateWindows.Add(MenuState.GARAGE, true);
		separateWindows.Add(MenuState.MATCHMAKING, false);
		separateWindows.Add(MenuState.TRACK_SELECT, false);
		separateWindows.Add(MenuState.DAILY_CHALLENGE, false);
		separateWindows.Add(MenuState.UPGRADE, true);
		separateWindows.Add(MenuState.PAINT, true);
		separateWindows.Add(MenuState.SINGLE_RACE_OPTIONS, false);
		separateWindows.Add(MenuState.TOP_PLAYERS, false);
		separateWindows.Add(MenuState.MESSAGES, false);
		separateWindows.Add(MenuState.LEAGUES, false);
        separateWindows.Add(MenuState.CUSTOMRACE_LOBBY, false);
		separateWindows.Add(MenuState.CREATE_ROOM, false);
		separateWindows.Add(MenuState.JOIN_CREATE, false);
		separateWindows.Add(MenuState.CAREER, false);
		separateWindows.Add(MenuState.CAREER_PAGE, false);
		separateWindows.Add(MenuState.EMPTY, false);
		separateWindows.Add(MenuState.REQUEST_MENU, false);
		separateWindows.Add(MenuState.ACCOUNT_SELECT, false);
		#endregion

		#region _garageMenus
		//get garageMenu window behaviour
		garageMenus.Add(MenuState.GARAGE, false);
		garageMenus.Add(MenuState.UPGRADE, false);
		garageMenus.Add(MenuState.PAINT, false);
		#endregion
		
		#region _rootTabs
		rootTabs.Add(MenuState.MAINMENU, false);
		rootTabs.Add(MenuState.SINGLE, false);
		rootTabs.Add(MenuState.MULTI, false);
		rootTabs.Add(MenuState.CLAN_MENU, false);
		rootTabs.Add(MenuState.OPTIONS, false);
		#endregion

		// List all the menus here and the path trough the menus
		
		#region _init menu linked nodes
		MenuRoot = new LinkedMenuItem(null, MenuState.MAINMENU);
		// Level2
		LinkedMenuItem l2_singlePlayer_item = MenuRoot.AddNode(MenuState.SINGLE);
		// Each AddNode makes a distinct node whose prev is its parent, so one state can appear
		// many times and Back returns to whichever parent it was reached from.
		multiPlayer = MenuRoot.AddNode(MenuState.MULTI);
		LinkedMenuItem l2_garage_item = MenuRoot.AddNode(MenuState.GARAGE);
		career = MenuRoot.AddNode(MenuState.CAREER);

		// This CAREER node is separate from the root's career field; reached from SINGLE, its prev
		// is SINGLE rather than MAINMENU.
		l2_singlePlayer_item.AddNode(MenuState.CAREER); //career from single player

		// LEVEL3
		LinkedMenuItem l3_careerPage_item = career.AddNode(MenuState.CAREER_PAGE);

		l3_careerPage_item.AddNode(MenuState.GARAGE); // career changes to garage

		LinkedMenuItem l3_upgrade_item = l2_garage_item.AddNode(MenuState.UPGRADE);
		LinkedMenuItem l3_paint_item = l2_garage_item.AddNode(MenuState.PAINT);

		l3_upgrade_item.AddNode(MenuState.EMPTY);
		l3_paint_item.AddNode(MenuState.EMPTY);

		// This is the way out
		MenuRoot.AddNode(MenuState.EMPTY); 
		
		LinkedMenuItem l2_options_item = MenuRoot.AddNode(MenuState.OPTIONS);
		
		LinkedMenuItem l2_timeTrial_item = l2_singlePlayer_item.AddNode(MenuState.TIME_TRIAL);
		l2_timeTrial_item.AddNode(MenuState.TRACK_SELECT);
		// Chained AddNode calls build a path: TIME_TRIAL to LEADERBOARDS to TRACK_SELECT, so track
		// select opened from leaderboards steps back to leaderboards.
		l2_timeTrial_item.AddNode(MenuState.LEADERBOARDS).AddNode(MenuState.TRACK_SELECT);
		// Example: at TIME_TRIAL, OpenMenu(GARAGE) finds this child first, so MenuRoot.prev is
		// TIME_TRIAL and going back returns there.
		l2_timeTrial_item.AddNode(MenuState.GARAGE);
		
		LinkedMenuItem l2_single_item = l2_singlePlayer_item.AddNode(MenuState.SINGLE_RACE);
		l2_single_item.AddNode(MenuState.TRACK_SELECT);
		l2_single_item.AddNode(MenuState.RACE_SETTINGS);
		l2_single_item.AddNode(MenuState.GARAGE);
		l2_single_item.AddNode(MenuState.SINGLE_RACE_OPTIONS);

		LinkedMenuItem l2_profile_item = multiPlayer.AddNode(MenuState.PROFILE);
		l2_profile_item.AddNode(MenuState.ACCOUNT_SELECT);

		multiPlayer.AddNode(MenuState.GARAGE);
		multiPlayer.AddNode(MenuState.TOP_PLAYERS);
		multiPlayer.AddNode(MenuState.LEAGUES);

		multiPlayer.AddNode(MenuState.CHEST_UPGRADES);
		
		LinkedMenuItem l2_clan_item = multiPlayer.AddNode(MenuState.CLAN_MENU);
		l2_clan_item.AddNode(MenuState.CLAN_PROFILE_MENU);
		l2_clan_item.AddNode(MenuState.REQUEST_MENU);
		
		LinkedMenuItem l2_custom_item = multiPlayer.AddNode(MenuState.JOIN_CREATE);

        LinkedMenuItem l2_create_item = l2_custom_item.AddNode(MenuState.CREATE_ROOM);		
		l2_create_item.AddNode(MenuState.TRACK_SELECT);
        // The lobby can reach CREATE_ROOM and TRACK_SELECT again, so stepping back retraces the
        // same path instead of jumping to the root.
        l2_create_item.AddNode(MenuState.CUSTOMRACE_LOBBY).AddNode(MenuState.CREATE_ROOM).AddNode(MenuState.TRACK_SELECT);

		l2_custom_item.AddNode(MenuState.CUSTOMRACE_LOBBY).AddNode(MenuState.CREATE_ROOM).AddNode(MenuState.TRACK_SELECT);
		
		multiPlayer.AddNode(MenuState.MATCHMAKING);
		
		MenuRoot.AddNode(MenuState.DAILY_CHALLENGE);

		#endregion
	}

	/// <summary>
	/// Menus are mapped here, not in Awake, so nothing may open a menu before Start has run.
	/// </summary>
	void Start ()
	{
		MusicManager.Instance.PlayMusic("MENU_MUSIC");

		menus[MenuState.MAINMENU] = mainMenu;
		menus[MenuState.SINGLE] = singleMenu;
		menus[MenuState.MULTI] = multiMenu;
		menus[MenuState.GARAGE] = garage;
		menus[MenuState.UPGRADE] = upgrade;
		menus[MenuState.PAINT] = paint;
		menus[MenuState.OPTIONS] = options;
		menus[MenuState.TIME_TRIAL] = timeTrial;
		menus[MenuState.SINGLE_RACE] = singleRace;
		menus[MenuState.SINGLE_RACE_OPTIONS] = singleRaceOptions;
		menus[MenuState.PROFILE] = profile;
		menus[MenuState.TOP_PLAYERS] = topPlayers;
		menus[MenuState.LEADERBOARDS] = leaderboards;
		menus[MenuState.TRACK_SELECT] = trackSelect;
		menus[MenuState.JOIN_CREATE] = joinCreate;
		menus[MenuState.CREATE_ROOM] = createRoom;
		menus[MenuState.SHOP] = shop;

		menus[MenuState.DAILY_CHALLENGE] = dailyChallenge;
		menus[MenuState.MATCHMAKING] = matchmaking;
        menus[MenuState.CUSTOMRACE_LOBBY] = customRaceLobby;
		menus[MenuState.LEAGUES] = leagueView;
		menus[MenuState.CHEST_UPGRADES] = chestUpgradeView;
		menus[MenuState.MESSAGES] = messageView;

		menus[MenuState.CLAN_MENU] = clanMenu;
		menus[MenuState.CLAN_PROFILE_MENU] = clanProfileMenu;

		menus[MenuState.REQUEST_MENU] = clanRequests;
		menus[MenuState.CAREER] = careerMenu;
		menus[MenuState.CAREER_PAGE] = careerPage;
		menus[MenuState.EMPTY] = empty;
		menus[MenuState.ACCOUNT_SELECT] = accountSelect;

        Debug.Log("MenuRoot: " + MenuRoot.state);

		bool startingInMenuFromGame = false;
		// when opening menu = not main menu as root, e.g. custom race lobby
		if (MenuRoot.state != MenuState.MAINMENU)
		{
			uiCamera.enabled = true;

			BG.SetActive(true);

			rewardsController.StartRewards();
			startingInMenuFromGame = true;
			SceneTransitionController.Instance.SceneTransitionOut(null);
		}

		switch (popupType)
		{
			case MenuPopup.DISCONNECT:
				
				PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("DISCONNECTED_FROM_SERVER"), null, true);
				break;
			case MenuPopup.RANK_PENALTY:
                // Defaults to -30 when the key is absent; the value is placed in the message as
                // stored.
                int penaltyValue = (int)CloudPlayerPrefs.SharedInstance.GetInt("matchmakingPenalty", -30);

				// With free disconnects left, the message says no penalty was applied; otherwise
				// it reports the penalty.
				if (EconomyHelper.GetFreeDisconnects().getValue() > 0)
				{
					PopupController.Instance.ShowPlainText("You were disconnected!", "You have one free disconnect per week so you did not receive a penalty. You will receive a penalty of " + penaltyValue + " trophies for upcoming disconnects.", null, true);
				}
				else
				{
					PopupController.Instance.ShowPlainText("You were disconnected!", "You received a penalty of " + penaltyValue + " trophies for not finishing.", null, true);
				}
				break;

				case MenuPopup.ERROR:
				PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"), null, true);
				break;
		}
		// Resetting here makes each popup appear only once per request.
		popupType = MenuPopup.NONE;
	}

	/// <summary>
	/// If the current menu is visible, onClosed runs after its BaseMenuController finishes
	/// AnimateOut; otherwise it runs at once.
	/// </summary>
	public void CloseCurrent(System.Action onClosed = null)
	{
        Debug.Log("close current menu: " + MenuRoot.state);
		if (menus[MenuRoot.state].activeInHierarchy)
		{
			menus[MenuRoot.state].GetComponent<BaseMenuController>().AnimateOut(onClosed);
		}
		else if (onClosed != null)
		{
			onClosed();
		}
	}

	/// <summary>
	/// Checks run in order and the first match wins: a parent of UPGRADE or PAINT steps back a
	/// node, MATCHMAKING and an unjoined CUSTOMRACE_LOBBY go to MULTI, CAREER_PAGE goes to CAREER.
	/// For any other state the current node is simply reopened.
	/// </summary>
	public void ReturnToPrevious()
	{
		Debug.Log("ReturnToPrevious menu: " + MenuRoot.state);

		if(MenuRoot != null)
		{
			if(MenuRoot.prev != null)
			{
				if(MenuRoot.prev.state == MenuState.UPGRADE || MenuRoot.prev.state == MenuState.PAINT)
				{
					PreviousMenu();
					return;
				}
			}
		}

		// Special case for matchmaking because going back should close down multiplayer selection
		if(MenuRoot.state == MenuState.MATCHMAKING)
		{
			OpenMenu(MenuState.MULTI);
			return;
		}

		if(MenuRoot.state == MenuState.CUSTOMRACE_LOBBY && !MultiplayerHelper.IsInRoom)
		{
			OpenMenu(MenuState.MULTI);
			return;
		}

		if(MenuRoot.state == MenuState.CAREER_PAGE)
		{
			OpenMenu(MenuState.CAREER);
			return;
		}

		// EMPTY is a placeholder, so its parent is tested with the same rules; if none match,
		// MenuRoot moves to the parent and that menu opens.
		if(MenuRoot.state == MenuState.EMPTY)
		{
			
			Debug.Log("previous menu was empty, finding correct menu to go back to");
			if(MenuRoot.prev != null)
			{
				MenuState prev = MenuRoot.prev.state;
				Debug.Log("previous:" + prev.ToString());
				if(prev == MenuState.MATCHMAKING)
				{
					OpenMenu(MenuState.MULTI);
					return;
				}
				if(prev == MenuState.CUSTOMRACE_LOBBY && !MultiplayerHelper.IsInRoom)
				{
					OpenMenu(MenuState.MULTI);
					return;
				}
				if(prev == MenuState.CAREER_PAGE)
				{
					OpenMenu(MenuState.CAREER);
					return;
				}

				// MenuRoot moves before the open is attempted, so it points at the parent even if
				// the private OpenMenu then refuses because isOpening is set.
				MenuRoot = MenuRoot.prev;
			}
			else
			{
				Debug.LogError("ReturnToPrevious empty, but previous null");
				OpenMenu(MenuState.MAINMENU);
				return;
			}
		}

		OpenMenu(MenuRoot);
	}
	
	public void ShowLoading()
	{
		loading.SetActive(true);
	}

	/// <summary>
	/// Hides the current menu and the bars at once with no animation and leaves MenuRoot as it is;
	/// CanOpen will then allow reopening the same state because its object is inactive.
	/// </summary>
	public void ForceLoading() {
		loading.SetActive(true);
		BG.SetActive(true);
		menus[MenuRoot.state].SetActive(false);
		topBar.SetActive(false);
		topBarWindow.SetActive(false);
		tabController.gameObject.SetActive(false);
	}
	
	public void HideLoading()
	{
		loading.SetActive(false);
	}
	
	void Update()
	{
		if(initMainMenu)
		{
			initMainMenu = false;
			uiCamera.enabled = true;

			// A positive firstRace value opens CAREER instead of the main menu and is then set
			// back to 0, so this happens once.
			if(((int)CloudPlayerPrefs.Instance.GetInt("firstRace", 0) > 0))
			{
				OpenMenu(MenuState.CAREER);
				CloudPlayerPrefs.Instance.SetInt("firstRace", 0);
			}
			else
			{
				OpenMenu(MenuState.MAINMENU);
			}
			Crasheye.AddExtraData ("mainmenu", "ok");
		}

		// Fallback that clears isOpening 0.5 seconds after an open starts, even if AnimateIn has
		// not called back.
		if(isOpening)
		{
			openingTimer += Time.deltaTime;
			if(openingTimer > 0.5f)
			{
				isOpening = false;
			}
		}
	
	}

	public bool IsGarage()
	{
		if(MenuRoot != null)
		{
			if(garageMenus.ContainsKey(MenuRoot.state))
			{
				return true;
			}
		}
		
		return false;
	}

	public MenuState GetMenuState()
	{
		if(MenuRoot != null)
		{
			return MenuRoot.state;
		}

		return MenuState.MAINMENU;
	}

	/// <summary>
	/// InitMenu rebuilds only while init is false; once init is true this logs and still returns
	/// null.
	/// </summary>
	public LinkedMenuItem GetMenu()
	{
		if(MenuRoot == null)
		{
			Debug.LogError("MenuRoot is null");
			InitMenu();
		}
		
		return MenuRoot;
	}

	/// <summary>
	/// Refuses while an open runs, and refuses the current state only while its object is active,
	/// so a hidden current menu can be reopened.
	/// </summary>
	public bool CanOpen(MenuState state)
	{
		if (isOpening || (MenuRoot.state == state && menus[state].activeInHierarchy)) return false;

		return true;
	}

	public void OnBackButtonPressed()
	{
		BackButtonPressed = true;
	}

	public void PreviousMenu()
	{
		if(MenuRoot.prev != null)
		{
			Debug.Log("Previous: " + MenuRoot.state + " -> " + MenuRoot.prev.state);

			OpenMenu(MenuRoot.prev);
		}
		else
		{
			Debug.Log("try to go to previous menu, but previous menu is null!");
		}
	}

	/// <summary>
	/// Walks up the prev chain starting at item itself; example: at TRACK_SELECT under LEADERBOARDS
	/// under TIME_TRIAL, asking for TIME_TRIAL returns that ancestor node.
	/// </summary>
	LinkedMenuItem FindPreviousMenu(LinkedMenuItem item, MenuState state)
	{
		while (item != null)
		{
			if (item.state == state) return item;
			item = item.prev;
		}
		return null;
	}

	/// <summary>
	/// Searches one level only, and always the children of MenuRoot rather than of item; the first
	/// child with the state wins.
	/// </summary>
	public LinkedMenuItem FindMenu(LinkedMenuItem item, MenuState state)
	{
		if (item == null) return null;
		if (item.state == state) return item;
		foreach (LinkedMenuItem node in MenuRoot.nodes)
		{
			if (node.state == state) return node;
		}
		return null;
	}

    /// <summary>
    /// OnCustomRaceBegin fires before CanOpen is checked, so it fires even when the open is
    /// refused.
    /// </summary>
    public void OpenMenu(MenuState state)
    {
        if (state == MenuState.CUSTOMRACE_LOBBY && OnCustomRaceBegin != null)
        {
            OnCustomRaceBegin();
        }

		if (CanOpen(state))
		{
				Debug.Log("open menu:" + state.ToString());
				LinkedMenuItem menu = FindMenu(MenuRoot, state);
				if (menu == null) menu = FindPreviousMenu(MenuRoot, state);

				if (menu == null)
				{
					Debug.Log("menu fallback: " + state + ", from " + MenuRoot.state);
					// Example: at DAILY_CHALLENGE, opening SHOP finds no child or ancestor, so a
					// new SHOP node with prev DAILY_CHALLENGE is made; it is not added to any
					// nodes list.
					menu = new LinkedMenuItem(MenuRoot, state);
				}

				OpenMenu(menu);
        }
	}

	void OpenMenu(LinkedMenuItem menu)
	{
		// MenuRoot changes only when the open is accepted; CloseCurrent has already read the old
		// MenuRoot, so the old menu is the one animated out.
		if (OpenMenu(menus[menu.state], menu.state))
        {
            MenuRoot = menu;
		}
	}

	public void UpdateGarageRender(MenuState menuState)
	{
		if(garageMenus.ContainsKey(menuState))
		{
			garageRender.SetActive(true);
			BG.SetActive(false);
		}
		else
		{
			garageRender.SetActive(false);
			BG.SetActive(true);
		}
	}

	/// <summary>
	/// Bars, garage render and tab selection change at once; the menu swap waits for CloseCurrent's
	/// callback, while isOpening and openingTimer are reset first to lock out other opens.
	/// </summary>
	bool OpenMenu(GameObject menu, MenuState menuState)
	{
		if (isOpening) return false;

		if(OnOpenMenu != null)
		{
			OnOpenMenu(menuState);
		}

		if (separateWindows.ContainsKey (menuState)) 
		{
			CloseTopBar (menuState);
		} else 
		{
			OpenTopBar ();
		}

		UpdateGarageRender(menuState);
		tabController.SelectTabButtonMenu(menuState);

		isOpening = true;
		openingTimer = 0f;
		
		CloseCurrent(delegate
		{
			// The EMPTY placeholder is hidden on any real open; opening EMPTY itself leaves it
			// active.
			if (menuState != MenuState.EMPTY) menus[MenuState.EMPTY].SetActive(false);
			menu.GetComponent<BaseMenuController>().AnimateIn(() => 
			{ 
				isOpening = false;
			});

			// The title comes from the menu's menuTitle, localized and upper-cased;
			// includeInactive true finds the text even while the window is hidden.
			topBarWindow.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = ScriptLocalization.Get(menu.GetComponent<BaseMenuController>().menuTitle).ToUpper();
			menu.SetActive(true);
		});

		return true;
	}

	/// <summary>
	/// Runs when the bar is hidden or bar tweens are still queued, so a half-finished close is
	/// cancelled and replaced. The bars start 100 units off screen, then slide to zero and fade in
	/// over 0.3 seconds after delay, while the top bar window slides up, fades and is disabled.
	/// </summary>
	public void OpenTopBar(float delay = 0.1f)
	{
		if (!topBar.activeInHierarchy || topBarActions.GetCount() > 0)
		{
			Debug.Log("open top bar");
			topBar.SetActive(true);
			bottomBar.SetActive(true);
			topBar.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, 100, 0);
			bottomBar.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, -100, 0);
			topBarActions.ClearActions();
			topBarActions.Delay(delay).MoveTo (topBar, Vector3.zero, 0.3f, EasingType.SINE_OUT);
			topBarActions.Delay(delay).FadeTo(topBar, 0, 1, 0.3f, EasingType.SINE_OUT);
			topBarActions.Delay(delay).MoveTo (bottomBar, Vector3.zero, 0.3f, EasingType.SINE_OUT);
			topBarActions.Delay(delay).FadeTo(bottomBar, 0, 1, 0.3f, EasingType.SINE_OUT);
			topBarActions.MoveTo(topBarWindow, new Vector3(0, 100, 0), 0.3f, EasingType.SINE_IN);
			topBarActions.FadeTo(topBarWindow, 1, 0, 0.3f, EasingType.SINE_IN).Disable(topBarWindow);
		}
	}

	/// <summary>
	/// Slides and fades both bars out over 0.3 seconds and disables them; the top bar window is
	/// shown, except for MATCHMAKING and EMPTY, which hide it.
	/// </summary>
	public void CloseTopBar(MenuState state)
	{
		if (topBar.activeInHierarchy)
		{
			Debug.Log("close top bar");
			topBarActions.ClearActions();
			topBarActions.MoveTo(topBar, new Vector3(0, 100, 0), 0.3f, EasingType.SINE_IN);
			topBarActions.FadeTo(topBar, 1, 0, 0.3f, EasingType.SINE_IN).Disable(topBar);
			topBarActions.MoveTo(bottomBar, new Vector3(0, -100, 0), 0.3f, EasingType.SINE_IN);
			topBarActions.FadeTo(bottomBar, 1, 0, 0.3f, EasingType.SINE_IN).Disable(bottomBar);
		}

		if (!topBarWindow.activeInHierarchy && state != MenuState.MATCHMAKING && state != MenuState.EMPTY)
		{
			Debug.Log ("open top bar window: " + state);
			topBarWindow.SetActive(true);
			topBarWindow.GetComponent<RectTransform>().anchoredPosition3D = new Vector3(0, 100, 0);
			topBarActions.MoveTo(topBarWindow, Vector3.zero, 0.3f, EasingType.SINE_OUT);
			topBarActions.FadeTo(topBarWindow, 0, 1, 0.3f, EasingType.SINE_OUT);
		}

		// For MATCHMAKING and EMPTY the block above never activates the window, so this only hides
		// a window that was already visible.
		if (topBarWindow.activeInHierarchy)
		{
			if (state == MenuState.MATCHMAKING || state == MenuState.EMPTY)
			{
				topBarActions.MoveTo(topBarWindow, new Vector3(0, 100, 0), 0.3f, EasingType.SINE_IN);
				topBarActions.FadeTo(topBarWindow, 1, 0, 0.3f, EasingType.SINE_IN).Disable(topBarWindow);
			}
		}
	}
	
	/// <summary>
	/// Opens ACCOUNT_SELECT, only when Utils.IsMainMenu() is true and CanOpen allows it; the menu
	/// argument does not change what opens.
	/// </summary>
	public static void QueueMenu(MenuState menu)
	{
        if (Utils.IsMainMenu() && Instance.CanOpen(MenuState.ACCOUNT_SELECT))
        {
            Instance.OpenMenu(MenuState.ACCOUNT_SELECT);
        }
    }

	public void EnableBG(bool enable)
	{
		BG.SetActive(enable);
	}

    /// <summary>
    /// Opens the root's career node directly, so MenuRoot.prev becomes MAINMENU; CanOpen is not
    /// checked, but the private OpenMenu still refuses while isOpening is set.
    /// </summary>
    public void OpenCup()
    {
        OpenMenu(career);
    }

    /// <summary>
    /// Seconds since the current open began; Update compares it with 0.5.
    /// </summary>
    private float openingTimer;

	/// <summary>
	/// The constructor only sets prev; a node becomes a child, and findable by FindMenu, only
	/// through AddNode.
	/// </summary>
	public class LinkedMenuItem
	{
		public LinkedMenuItem prev;
		public MenuState state;
		public List<LinkedMenuItem> nodes = new List<LinkedMenuItem>();

		public LinkedMenuItem(LinkedMenuItem prev, MenuState state)
		{
			this.prev = prev;
			this.state = state;
		}

		public LinkedMenuItem AddNode(MenuState state)
		{
			LinkedMenuItem node = new LinkedMenuItem(this, state);
			nodes.Add(node);
			return node;
		}
	}
}
