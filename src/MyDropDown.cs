/*
 * Dropdown built from localization keys: each item shows localized text and reports its key.
 * Clicking an item moves the check mark, toggles the panel and raises onValueChanged with the key.
 * OnClick alone toggles the panel and refreshes the label.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using I2.Loc;

public class MyDropDown : MonoBehaviour {

    public TMPro.TextMeshProUGUI selectedText;
    public GameObject dropDownPanel;
    public GameObject dropDownItemPrefab;

    public Action<string> onValueChanged;

    private bool panelOpen;
    private List<DropDownMenuItem> items = new List<DropDownMenuItem>();
    private string selected = string.Empty;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void CreateItems(string[] newItems, string selected) {
        // The stored selection is upper-cased, but the initial check mark compares the argument as
        // passed, so an item is marked only on an exact match.
        this.selected = selected.ToUpper();
        for (int i = 0; i < items.Count; ++i)
            Destroy(items[i].gameObject);
        items.Clear();
        for (int i = 0; i < newItems.Length; ++i) {
            GameObject root = Instantiate(dropDownItemPrefab) as GameObject;
            root.transform.SetParent(dropDownPanel.transform, false);
            DropDownMenuItem di = root.GetComponent<DropDownMenuItem>();
            di.SetInfo(newItems[i], ScriptLocalization.Get(newItems[i]), selected == newItems[i]);
            // di is declared inside the loop, so each handler selects its own item.
            di.onClick += () => SelectItem(di.value);
            items.Add(di);
        }
        
        selectedText.text = ScriptLocalization.Get(this.selected);
    }

    public void SelectItem(string item) {

        for (int i = 0; i < items.Count; ++i)
            items[i].checkMark.SetActive(item == items[i].value);
        selected = item;

        OnClick();

        if (onValueChanged != null)
            onValueChanged(selected);
    }

    public void OnClick() {
        panelOpen = !panelOpen;
        dropDownPanel.SetActive(panelOpen);
        selectedText.text = ScriptLocalization.Get(selected);
    }
}
