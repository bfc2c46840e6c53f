/*
 * A base list item that shows its data's ToString text; subclasses override SetData.
 */
using UnityEngine;
using TMPro;

public class CustomScrollItem : MonoBehaviour {

	public virtual void SetData(object data){
		GetComponentInChildren<TextMeshProUGUI>().text = data.ToString();
	}

	public virtual void OnClick(){
	}
}
