/*
 * Shows one chat channel as a fixed pool of rich-text labels and sends typed messages to it. Awake
 * clones the template label into maxChatItems slots and subscribes to VallaNex.ChatClient
 * messages. A message for the current channelID rereads that channel's whole history, which
 * UpdateChatData parses into the pool and flags for Update to redraw. Update also polls
 * ChatController every 0.2 seconds to switch between the input and connecting panels, and keeps
 * the view on the newest line.
 */
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;

public class MenuChatController : MonoBehaviour {

	public UnityEngine.UI.Text chatText;
    public UnityEngine.UI.InputField chatInput;

    public string channelID;
    private List<ChatItem> chatItems = new List<ChatItem>();
    public int maxChatItems = 40;

    public GameObject inputRoot;
    public GameObject connectingRoot;
    public UnityEngine.UI.ScrollRect scrollRect;
    public RectTransform contentRoot;

    private bool canChat = false;

    private bool updateText = false;
   
    private float connectionTimer = 0f;
    private float contentHeight = 0f;
    /// <summary>
    /// Removes the static subscription made in Awake, so a destroyed controller no longer receives
    /// messages.
    /// </summary>
    private void OnDestroy(){
        VallaNex.ChatClient.OnMessageReceived -= OnChatMessageReceived;
    }
    private void OnChatMessageReceived(ChatMessage obj) {
        if(obj.Room == channelID){
            UpdateChannel(obj.Room);
        }
    }

	public void UpdateChannel(string room){
		var pastMessages = VallaNex.ChatClient.Instance.GetMessages (room);
		var messages = new List<object>();
		for(int i = 0; i < pastMessages.Count; i++){
			messages.Add(pastMessages[i].Message);
		}
		UpdateChatData (messages);
	}

    public void ClearMessages() {
        for( int i = 0; i < chatItems.Count; i++ ) {
            chatItems[ i ].used = false;
        }
    }

    public void SetChannel(string channel){
        channelID = channel;

        UpdateChannel(channel);
    }

    public void OnEnable() {
    }


    public void CheckConnection(){
        canChat = ChatController.Instance.CanChatInChannel (channelID);
       	if(canChat){
            connectingRoot.SetActive (false);
            inputRoot.SetActive (true);
        }else{
           connectingRoot.SetActive(true);
           inputRoot.SetActive (false);
       	}
    }
    public void OnSendButton() {
    	if(ChatController.Instance.CanChatInChannel(channelID) && chatInput.text.Length > 0) {
            JsonObject json = new JsonObject();
            // The message is sent as JSON carrying the username ("Player" if missing), the text,
            // and gray and white colors as hex, the same keys UpdateChatData reads back.
            json.Add("sender", Profile.GetProfile().root.GetString("username", "Player"));
            json.Add("message", chatInput.text);
            json.Add("senderColor", ChatItem.ColorToHex(Color.gray));
            json.Add("messageColor", ChatItem.ColorToHex(Color.white));
            ChatController.Instance.SendChatMessage(channelID, json.ToString());
            chatInput.text = string.Empty;
    	}
    }

    private void Awake() {
        //do some initial pooling
        chatItems.Clear();
        for( int i = 0; i < maxChatItems; i++ ){
            chatItems.Add( new ChatItem() );	
        }
        // The template label becomes slot 0 and the others are clones under the same parent; all
        // of them start hidden until used.
        chatItems[0].text = chatText;
        for( int i = 1; i < maxChatItems; i++ ) {
            var go = GameObject.Instantiate( chatText.gameObject ) as GameObject;
            go.transform.SetParent( chatText.transform.parent,false );
            go.SetActive(false);
            chatItems[i].text = go.GetComponent<UnityEngine.UI.Text>();
        }
        chatText.gameObject.SetActive(false);

        VallaNex.ChatClient.OnMessageReceived += OnChatMessageReceived;
    }

    private void Update() {
        connectionTimer += Time.deltaTime;
        if(connectionTimer >= 0.2f){
            CheckConnection();
            connectionTimer = 0f;
        }

        if (updateText) {
            UpdateChatLabels();
            updateText = false;
            // Redrawing happens here, once per flag, and then the view jumps to the bottom (0). It
            // jumps again whenever the content height changes, so a later layout resize keeps the
            // newest line in view.
            scrollRect.verticalNormalizedPosition = 0f;
        }

        if (Mathf.Abs(contentRoot.sizeDelta.y - contentHeight) > 0.001f) {
            contentHeight = contentRoot.sizeDelta.y;
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    public void UpdateChatData( List<object> messages ) {
        int index = 0;

        ClearMessages();
        // Only the newest maxChatItems - 1 messages are kept. With 40 slots and 100 messages, i
        // starts at 61 and fills slots 0 to 38, oldest first.
        for( int i = Mathf.Max( messages.Count - ( maxChatItems - 1 ),0 ); i < messages.Count; i++ ) {
            JsonObject json = SimpleJson.SimpleJson.DeserializeObject<JsonObject>( messages[ i ].ToString() );
            
            chatItems[ index ].used = true;
            chatItems[ index ].Sender = ProfanityFilter.Instance.Filter(MyExtensions.GetString(json, "sender", string.Empty));
            chatItems[ index ].Message = ProfanityFilter.Instance.Filter(MyExtensions.GetString(json, "message", string.Empty));
            // A missing or unparsable color falls back to gray for the sender and white for the
            // text.
            chatItems[ index ].senderColor = ChatItem.HexToColor( MyExtensions.GetString(json, "senderColor", string.Empty), Color.gray );
            chatItems[ index ].messageColor = ChatItem.HexToColor( MyExtensions.GetString(json, "messageColor", string.Empty), Color.white );
            index++;                
        }
        updateText = true;
    }

    public void UpdateChatLabels() {
        for( int i = 0; i < chatItems.Count; i++ ) {
            chatItems[ i ].text.gameObject.SetActive( chatItems[ i ].used );
            // Unused slots are hidden. The '#' is added here because ColorToHex returns bare
            // digits.
            chatItems[ i ].text.text = "<color=#" + ChatItem.ColorToHex( chatItems[ i ].senderColor ) + ">" + chatItems[ i ].Sender + ": </color>" +
                                       "<color=#" + ChatItem.ColorToHex( chatItems[ i ].messageColor ) + ">" + chatItems[ i ].Message + "</color>";
        }
    }

}
