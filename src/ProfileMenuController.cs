/*
 * Profile screen that shows another player's profile when ProfileData.ProfileToShow is set, or the
 * player's own when it is null. It switches between a normal view and a name-edit view, shows a
 * kick button only to a clan member with permission 10 viewing someone in the same clan, and shows
 * an account switch on the player's own profile when more than one account exists. A name change
 * goes through a confirmation popup, a currency check and a profile upload, whose response
 * refreshes the cached diamond and free-name-change values.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProfileMenuController : BaseMenuController
{
	public GameObject normalRoot;
	public GameObject editRoot;
	public InputField nameInput;
	public Text name;

	public TextMeshProUGUI namePrice;
	public GameObject priceIcon;
	public GameObject kickRoot;
	public GameObject switchRoot;
	Profile p;
	private bool myProfile;

	/// <summary>
	/// Awake and OnDisable both reset to the normal view, so the menu never reopens in edit mode.
	/// </summary>
	private void Awake()
	{
		normalRoot.SetActive(true);
		editRoot.SetActive(false);
	}

	public void OnEnable()
	{
		var profileData = GetComponent<ProfileData>();
		
		p = ProfileData.ProfileToShow;

		myProfile = false;
		if (p == null)
		{
			myProfile = true;
			p = Profile.GetProfile();
		}

		Debug.Log("profile: " + p.root.ToString());

		int permission = ClanHelper.GetPlayerPermission();
		// The target id comes from the profile JSON and is 0 when missing.
		if (ClanHelper.IsPlayerInClan() && !myProfile && permission == 10 &&
			ClanHelper.IsPlayerInMyClan(MyExtensions.GetInt(p.root, "id", 0)))
		{
			kickRoot.SetActive(true);
		}
		else
		{
			kickRoot.SetActive(false);
		}

		// Update can later switch this on if a second account appears while the menu is open; it
		// never switches it off.
		switchRoot.SetActive(myProfile && AccountHelper.Accounts.Count > 1);
	}

	public void OnDisable()
	{
		normalRoot.SetActive(true);
		editRoot.SetActive(false);
	}

	public void OnSwitchAccount()
	{
		MenuStateController.Instance.OpenMenu(MenuState.ACCOUNT_SELECT);
	}

	public void OnKickButton()
	{
		// On success the player is removed from the clan member list and the menu goes back.
		ClanHelper.KickPlayer(
			MyExtensions.GetInt(p.root, "id", 0),
			BackendHelper.Create(
				BackendHelper.PopupSettings.LOADING_WITH_CANCEL,
				delegate (SimpleJson.JsonObject json)
				{
					ClanProfileMenuController.RemovePlayer(MyExtensions.GetInt(p.root, "id", 0));
					OnBackButton();
				},
				ScriptLocalization.Get("KICKING_PLAYER"),
				"WAITING_FOR_SERVER",
				null));
	}

	public void OnFacebookButton()
	{
		StartupHelper.Instance.WebFacebookLogin ();
	}

	public void OnSocialButton()
	{
		StartupHelper.Instance.SocialLogin(null);
	}

	public void OnEditButton()
	{
		normalRoot.SetActive(false);
		editRoot.SetActive(true);
		UpdatePriceButton();
		nameInput.text = Profile.GetProfile().GetUsername();
		// The default name "Player" is replaced by a localized prompt; OnNameChange ignores input
		// that still equals that prompt.
		if (nameInput.text == "Player")
			nameInput.text = ScriptLocalization.Get("ENTER_NAME");
	}

	public void UpdatePriceButton()
	{
		// A change is free while the cached economy response has freeNameChanges above 0; then the
		// label reads FREE and the price icon is hidden.
		bool free = MyExtensions.GetInt(EconomyHelper.LatestResponse, "freeNameChanges", 0) > 0;
		int price = (int)CloudPlayerPrefs.SharedInstance.GetInt("nameChangePrice", 0);
		namePrice.text = price.ToString();
		priceIcon.SetActive(!free);
		if (free)
		{
			namePrice.text = ScriptLocalization.Get("FREE");
		}
	}

	public void OnNameChange()
	{
		int price = (int)CloudPlayerPrefs.SharedInstance.GetInt("nameChangePrice", 0);
		bool free = MyExtensions.GetInt(EconomyHelper.LatestResponse, "freeNameChanges", 0) > 0;
		// Free changes set the price to 0, so the currency check below passes for any balance.
		if (free)
			price = 0;

		if (nameInput.text != ScriptLocalization.Get("ENTER_NAME"))
		{
			string cur = Profile.GetProfile().GetUsername();

			PopupController.Instance.ShowNameChange(cur, ProfanityFilter.Instance.Filter(nameInput.text), price,
				(ok) =>
				{
					normalRoot.SetActive(true);
					editRoot.SetActive(false);
					if (ok)
					{
						if (CurrencyManager.Instance.CanPurchase(CurrencyManager.CurrencyType.HARD, price))
						{
							string username = ProfanityFilter.Instance.Filter(nameInput.text);

							// The label, profile field and MyPlayer name are updated without
							// waiting for the upload to finish.
							name.text = username;
							ProfileHelper.SetObject("username", username, true);
							ProfileHelper.Upload(OnNameChangeFinished, null);
							MyPlayer.Me.Username = username;
						}
						else
						{
							PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_CURRENCY"), null, true);
						}

					}
				});
		}
	}

	/// <summary>
	/// Copies diamonds and freeNameChanges from the upload response into the cached economy
	/// response; a missing key is stored as 0.
	/// </summary>
	public void OnNameChangeFinished(Backend.JsonResponse jsonResponse)
	{
		SimpleJson.JsonObject newResponse = EconomyHelper.LatestResponse;
		int diamonds = MyExtensions.GetInt(jsonResponse.json, "diamonds", 0);
		int freeNameChanges = MyExtensions.GetInt(jsonResponse.json, "freeNameChanges", 0);
		newResponse["diamonds"] = diamonds;
		newResponse["freeNameChanges"] = freeNameChanges;
		EconomyHelper.LatestResponse = newResponse;
	}

	public void OnMessagesButton()
	{
		MenuStateController.Instance.OpenMenu(MenuState.MESSAGES);
	}

	public override void Update()
	{
		base.Update();

		// Pressing Return while the edit view is active submits the name.
		if (editRoot.activeInHierarchy && Input.GetKeyDown(KeyCode.Return))
		{
			OnNameChange();
		}

		if (myProfile && AccountHelper.Accounts.Count > 1)
		{
			if (!switchRoot.activeInHierarchy)
			{
				switchRoot.SetActive(true);
			}
		}
	}
}
