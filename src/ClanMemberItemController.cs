using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

/// <summary>
/// One clan member row; the owner supplies the click action.
/// </summary>
public class ClanMemberItemController : MonoBehaviour {
	public Text playerName;
	public TextMeshProUGUI rank;
	public Image profileIcon;
	public Image carIcon;
	public Action onClick;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {


	}

	/// <summary>
	/// Does nothing when no action is set.
	/// </summary>
	public void OnClick(){
		if(onClick != null){
			onClick();
		}
	}
}
