/*
 * Runs the clan menu, whose tabs show the player's own clan (or a create form when not in one) and
 * the clan browser. Enabling it shows the new-clan diamond price from CloudPlayerPrefs, starts a
 * ClanHelper refresh and reopens the last selected tab. That tab is kept in a static field, so it
 * survives the menu closing. OnCreateClan validates the form locally, picks a random icon and
 * background color, sends the create request and reopens My Clan on success.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using SimpleJson;
using static Backend;

public class ClanMenuController : BaseMenuController {
    [System.Serializable]
    public enum ClanTabSelection {
        MY_CLAN,
        BROWSE
    }
    /// <summary>
    /// Holds the topBar child index last chosen by SelectTab; the stored 0 or 1 matches the enum
    /// values MY_CLAN and BROWSE.
    /// </summary>
    private static int previousTab = (int)ClanTabSelection.MY_CLAN;

    public Transform topBar;

    //my clan tab
    public GameObject myClanContent;

    //browse tab
    public GameObject clanBrowseContent;

    //not in clan
    public GameObject notInClanContent;
    public InputField clanName;
    public InputField clanTag;
    private bool inClan;

    public PriceController priceController;

    static public ClanMenuController Instance;
    
    void Awake(){
        Instance = this;
    }


	void Start() {
		// Unity calls Start after the first OnEnable, so on first opening the My Clan tab replaces
		// the stored tab.
		OnTabButton((int)ClanTabSelection.MY_CLAN);
	}

 
    private void OnEnable(){
        // The price shown falls back to 100 diamonds when the shared preference is missing.
        int clanCost = (int)CloudPlayerPrefs.SharedInstance.GetInt("newClanDiamonds",100);
        priceController.UpdatePrice(CurrencyManager.CurrencyType.HARD,clanCost);
        ClanHelper.Refresh(new Action<JsonResponse>(HandleResponse));
        OnTabButton(ClanMenuController.previousTab);
    }

    private void HandleResponse( JsonResponse response ) {
        UnityEngine.Debug.Log("ClanMenuController: refresh own clan");
    }


    /// <summary>
    /// All three panels are hidden first, so only the chosen one shows. Membership is reread on
    /// every call, so a player who has just created a clan sees it instead of the form. A selection
    /// other than 0 or 1 leaves every panel hidden.
    /// </summary>
    public void OnTabButton(int selection){
        inClan = ClanHelper.IsPlayerInClan();

		myClanContent.SetActive(false);
		clanBrowseContent.SetActive(false);
        notInClanContent.SetActive(false);

        if(selection == (int)ClanTabSelection.MY_CLAN){
            SelectTab(0);
            if(inClan){
                myClanContent.SetActive(true);
            }else{
                notInClanContent.SetActive(true);
            }
            
        }else if(selection == (int)ClanTabSelection.BROWSE){
            SelectTab(1);
            clanBrowseContent.SetActive(true);
        }

        if(selection == (int)ClanTabSelection.MY_CLAN){
           ClanHelper.Refresh(new Action<JsonResponse>(HandleResponse));
        }
    }

    /// <summary>
    /// The chosen topBar child's label is set to white and the rest to grey, then each ButtonHelper
    /// recolors. Every child needs both a ButtonHelper and a TextMeshProUGUI.
    /// </summary>
    private void SelectTab(int index){
        previousTab = index;
        for (int i = 0; i < topBar.childCount; i++ ) {
            bool active = index == i;
            var button = topBar.GetChild( i ).GetComponent<ButtonHelper>();
            topBar.GetChild( i ).GetComponent<TMPro.TextMeshProUGUI>().color = active ? new Color(1, 1, 1) : new Color(0.5f, 0.5f, 0.5f);
            button.UpdateColors();
        }
    }

    /// <summary>
    /// Checks run in order, and the first failure shows its popup and stops. The order is: too few
    /// diamonds, a name under 4 characters, a tag under 2, a tag with brackets or parentheses, then
    /// the profanity check. So the name "Abc" fails on length before the tag is looked at.
    /// </summary>
    public void OnCreateClan(){
        if (MyExtensions.GetInt(EconomyHelper.LatestResponse, "diamonds", 0) < (int)CloudPlayerPrefs.SharedInstance.GetInt("newClanDiamonds", 0)){
            PopupController.Instance.ShowPlainText("Error","Not enough diamonds.", null, true);
        }else if (clanName.text.Length < 4){
            PopupController.Instance.ShowPlainText("Error","Clan name is too short!", null, true);
        }else if (clanTag.text.Length < 2){
            PopupController.Instance.ShowPlainText("Error","Clan tag is too short! Needs to be 2-4 characters", null, true);
        }else if (clanTag.text.Contains("[") || clanTag.text.Contains("]") || clanTag.text.Contains("(") || clanTag.text.Contains(")")) {
            PopupController.Instance.ShowPlainText("Error","Clan tag contains invalid characters!", null, true);
        }else if(!ProfanityFilter.Instance.IsAcceptable(clanName.text) || !ProfanityFilter.Instance.IsAcceptable(clanTag.text)){
            PopupController.Instance.ShowPlainText("Error","Clan name or tag inappropriate!", null, true);
        }
        else{
        	// Random.Range with ints excludes its upper bound, so both picks are valid indices as
        	// long as the lists are not empty.
        	Color color = MenuStateController.Instance.clanBGColors[UnityEngine.Random.Range(0, MenuStateController.Instance.clanBGColors.Count)];
        	int iconID = UnityEngine.Random.Range(0, MenuStateController.Instance.clanIcons.Count);

            // Icon data is sent as JSON with the color as six hex digits and an icon index, the
            // same keys ClanLobbyController reads back.
            JsonObject json = new JsonObject();
            json["color"] = ChatItem.ColorToHex(color);
            json["iconID"] = iconID;

        	ClanHelper.Create(clanName.text, clanTag.text, json,
                              BackendHelper.Create(BackendHelper.PopupSettings.LOADING, 
                                                                (JsonObject success)=>{ 
                                                                    string message = I2.Loc.ScriptLocalization.Get("CLAN_CREATED_SUCCESFULLY");
                                                                    // The localized message is used as a format string,
                                                                    // with the clan name plus tag as its first argument.
                                                                    PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("CREATE_A_CLAN"), string.Format(message, Utils.UsernameWithClanTag(clanName.text, clanTag.text)), null, true);
                                                                    OnTabButton((int)ClanTabSelection.MY_CLAN);
                                                                },
                                                                "CREATING_CLAN",
                                                                "WAITING_FOR_SERVER",
                                                                (JsonObject errorJson) => {
                                                                    // A server message of ER_DUP_ENTRY is reported as
                                                                    // the name being unavailable; any other error gets
                                                                    // the generic popup.
                                                                    if (MyExtensions.GetString(errorJson, "message", string.Empty) == "ER_DUP_ENTRY") {
                                                                        PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("NAME_NOT_AVAILABLE"), I2.Loc.ScriptLocalization.Get("CLAN_REQUIREMENTS"), null, true);
                                                                    } else {
                                                                        PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("ERROR_GENERIC"), null, true);
                                                                    }
                                                                })
        		);
        }
    }

    public override void OnBackButton()
    {
        MenuStateController.Instance.OpenMenu(MenuState.MAINMENU);
    }
}
