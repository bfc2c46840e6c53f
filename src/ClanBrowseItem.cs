/*
 * A list row for one clan in the browse view: CustomScroll hands it a ClanData through SetData,
 * and Click forwards taps to that data's onClick.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using I2.Loc;

public class ClanBrowseItem : CustomScrollItem {
	public TextMeshProUGUI nameText;
	public TextMeshProUGUI memberCount;
	public TextMeshProUGUI clanScore;
	public Image clanIconBG;
	public Image clanIcon;
    public ClanData currentData{
        get;
        private set;
    }	
	public System.Action clickFunc;

	public class ClanData {
		public string name;
		public string tag;
		public Color bgColor;
		public Sprite icon;
		public int memberCount;
		public int clanMemberMax;
        public int clanScore;
		public System.Action onClick;
        public ClanBrowseItem currentItem;
	}

	/// <summary>
	/// Null data hides the row. Fields are rebound only when a different ClanData instance arrives,
	/// so a repeat call with the same object does nothing. The data records this row in
	/// currentItem, and the member line reads like "&lt;localized MEMBERS&gt;: 12 / 30".
	/// </summary>
	public override void SetData(object obj){
        ClanData data = (ClanData)obj;
		bool active = data != null;
		if(active != gameObject.activeInHierarchy){
			gameObject.SetActive(active);	
		}
		if(data != null && currentData != data){
            data.currentItem = this;
            currentData = data;
			clanIcon.sprite = data.icon;
			clanIconBG.color = data.bgColor;
			nameText.text = Utils.UsernameWithClanTag(data.name, data.tag);
			memberCount.text = ScriptLocalization.Get("MEMBERS") + ": " + data.memberCount.ToString() + " / " + data.clanMemberMax.ToString();

			clanScore.text = data.clanScore.ToString();
			clickFunc = data.onClick;
		}
	}

	public void Click(){
		if(clickFunc != null){
			clickFunc();
		}	
	}
}
