/*
 * One entry of a dropdown: SetInfo stores its value, shows its text and check mark, and OnClick
 * forwards to whatever callback the owner assigned, doing nothing if none is set.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DropDownMenuItem : MonoBehaviour {
    public string value;
    string visibleText;

    public GameObject checkMark;
    public TextMeshProUGUI text;
    public System.Action onClick;

    public void SetInfo(string value, string visibleText, bool selected) {
        this.value = value;
        this.visibleText = visibleText;
        this.text.text = visibleText;
        this.checkMark.SetActive(selected);
    }
    
    public void OnClick() {
        if(onClick != null) {
            onClick();
        }
    }
}
