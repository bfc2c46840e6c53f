/*
 * Holds one chat line's data with hex color helpers, and drives the clan lobby screen. ChatItem is
 * a pooled record that MenuChatController fills from message JSON and draws as a rich-text label.
 * ClanLobbyController fills its labels and icon from the cached ClanHelper.LatestResponse on each
 * enable, then points its MenuChatController at a channel built from the clan id. Every frame it
 * rebuilds that id, asks ChatController to connect and refreshes the online count.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using SimpleJson;

[System.Serializable]
public class ChatItem{
    /// <summary>
    /// These fields are runtime pool state: used marks a slot holding a live message and text is
    /// the label it is drawn into. Both are kept out of Unity serialization.
    /// </summary>
    [System.NonSerialized]
    public bool used = false;
    [System.NonSerialized]
    public Text text;
    public string Sender;
    public string Message;
    public Color senderColor = new Color(0.7f, 0.7f, 0.7f);
    public Color messageColor = Color.white;

    /// <summary>
    /// Produces six uppercase hex digits in red, green, blue order, with no alpha and no leading
    /// '#'; for example, white gives FFFFFF. Callers building rich-text tags add the '#'
    /// themselves.
    /// </summary>
    public static string ColorToHex( Color32 color ) {
        string hex = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        return hex;
    }

    public static Color HexToColor( string hex ) {
        return HexToColor(hex, Color.white);
    }

    /// <summary>
    /// Strips any 0x or # prefix, then reads the first three digit pairs as red, green and blue. A
    /// fourth pair is read as alpha only when exactly eight digits remain; otherwise alpha is 255,
    /// so "#FF8000" gives Color32(255,128,0,255). Null input, input under six digits or non-hex
    /// characters throw inside the try, which logs and returns defaultColor.
    /// </summary>
    public static Color HexToColor( string hex, Color defaultColor ) {
        try{
            hex = hex.Replace("0x", string.Empty).Replace("#", string.Empty);
            byte a = 255;
            var r = byte.Parse(hex.Substring(0,2), System.Globalization.NumberStyles.HexNumber);
            var g = byte.Parse(hex.Substring(2,2), System.Globalization.NumberStyles.HexNumber);
            var b = byte.Parse(hex.Substring(4,2), System.Globalization.NumberStyles.HexNumber);
            if(hex.Length == 8){
                a = byte.Parse(hex.Substring(6,2), System.Globalization.NumberStyles.HexNumber); 
            }
            return new Color32(r, g, b, a);
        }catch(System.Exception){
            Debug.LogError("Could not parse hex " + hex + " to color. Fallback to " + defaultColor);
        }
        return defaultColor;
    }
}

public class ClanLobbyController : MonoBehaviour {
    	public TMPro.TextMeshProUGUI clanName;
    	public TMPro.TextMeshProUGUI clanTag;
    	public TMPro.TextMeshProUGUI clanScore;
    	public TMPro.TextMeshProUGUI requestsText;
    	public UnityEngine.UI.Image iconBG;
    	public UnityEngine.UI.Image icon;
    
    	public UnityEngine.GameObject profileButton;
    	public UnityEngine.GameObject requestButton;
    
		private string channelID;
   
    	public TMPro.TextMeshProUGUI playersOnline;

        public MenuChatController chatController;

    	void Start () {
    
    	}
    
    	public void OnEnable(){
        UnityEngine.Debug.Log( ClanHelper.LatestResponse.ToString() );
        // The request button is shown only when ClanHelper reports a permission value equal to 10.
        requestButton.SetActive (ClanHelper.GetPlayerPermission () == 10);
    
    
        clanName.text = MyExtensions.GetString (ClanHelper.LatestResponse, "clanName", string.Empty);
        clanTag.text = Utils.GetTag (MyExtensions.GetString (ClanHelper.LatestResponse, "clanTag", string.Empty));
        clanScore.text = MyExtensions.GetString (ClanHelper.LatestResponse, "clanScore", string.Empty);
        
        // Entries in the members array beyond ClanHelper's member count are shown as requests. For
        // example, 12 entries and 10 members appends "(2)", while zero or fewer appends nothing.
        int numRequests = MyExtensions.GetArray (ClanHelper.LatestResponse, "members").Count - ClanHelper.GetMemberCount ();
        requestsText.text = I2.Loc.ScriptLocalization.Get ("REQUESTS");
        if (numRequests > 0) {
            requestsText.text += " (" + numRequests + ")";
        }
    
        JsonObject clanIconObject = MyExtensions.GetJson (ClanHelper.LatestResponse, "clanIcon");
        iconBG.color = ChatItem.HexToColor(MyExtensions.GetString (clanIconObject, "color", "FF0000"));
        icon.sprite = MenuStateController.Instance.clanIcons [MyExtensions.GetInt (clanIconObject, "iconID", 0)];
    
    		// Each clan gets its own channel: clanId 42 gives clanChatChannel42, and a missing id
    		// gives clanChatChannel0.
    		channelID = "clanChatChannel" + MyExtensions.GetInt(ClanHelper.LatestResponse, "clanId", 0);
            chatController.ClearMessages();
            chatController.SetChannel(channelID);
    	}
    
    	void Update(){
			// The id is written straight to channelID without SetChannel, so history is not
			// reloaded here. The chat controller only rereads it when a message for that channel
			// arrives.
			channelID = "clanChatChannel" + MyExtensions.GetInt(ClanHelper.LatestResponse, "clanId", 0);
            chatController.channelID = channelID;

			ChatController.Instance.ConnectIfNeeded(new string[]{ channelID });

            if(playersOnline != null){
                playersOnline.text = "Players online: " + VallaNex.ChatClient.Instance.GetClients(channelID).Count;
            }
    	}

    	/// <summary>
    	/// Shows the profiles for all the clan members. 
    	/// </summary>
    	public void OnProfileButton(){
            Debug.Log("on profile button");
    		Debug.Log("pressed clan button");
    		// On success, the member-list JSON is stored in the static
    		// ClanProfileMenuController.clanJson before that menu opens, so the menu can read it.
    		// No error callback is passed.
    		ClanHelper.ListPlayers(MyExtensions.GetInt(ClanHelper.LatestResponse, "clanId", 0), 
    		                       BackendHelper.Create(BackendHelper.PopupSettings.LOADING_WITH_CANCEL, 
    		                                            (JsonObject json)=>{
                                                            Debug.Log("clan profile info: " + json.ToString());
    		                                            	ClanProfileMenuController.clanJson = json;
    		                                                MenuStateController.Instance.OpenMenu(MenuState.CLAN_PROFILE_MENU);
    		                                            },
    		                                            "LOADING_CLAN_PROFILE",
    		                                            "WAITING_FOR_SERVER",
    		                                            null
    		                                        		)
    		                       	);
    	}
    
    	public void OnRequestsButton(){
            Debug.Log("on requests button");
            MenuStateController.Instance.OpenMenu(MenuState.REQUEST_MENU);
    	}
    
}
