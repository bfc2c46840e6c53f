/*
 * Builds one button per value of the SettingsManager setting named by settingsKey, marks the
 * current value as selected and writes each new choice back to the setting. The selected button is
 * made non-interactable and shown in its inactive state, and the title label shows the localized
 * title plus a readable form of the value. After storing a clicked value, onSelectionChanged is
 * raised.
 */
using I2.Loc;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Events;

public class SelectionButtonController : MonoBehaviour
{
	public GameObject buttonPrefab;
	public Transform buttonRoot;
	public string title = string.Empty;
	public string settingsKey = string.Empty;
	public TextMeshProUGUI titleLabel;

	private List<GameObject> buttons = new List<GameObject>();
	private GameObject selected;

	public event Action onSelectionChanged;

	private SettingsManager.Setting setting = null;

	private void Awake()
	{
		// The setting must be found before CreateButtons runs, since it reads setting.values.
		setting = SettingsManager.Instance.Find(settingsKey);
		CreateButtons();
	}

	public void OnEnable()
	{
		UpdateButtons();
	}

	private void CreateButtons()
	{
		for (int i = 0; i < setting.values.Count; ++i)
		{
			GameObject newButton = Instantiate(buttonPrefab);
			newButton.transform.SetParent(buttonRoot, false);
			newButton.GetComponentInChildren<TextMeshProUGUI>().text = GetHumanText(setting.values[i]);

			newButton.GetComponent<Button>().onClick.AddListener(() =>
			{
				selected = newButton;
				// A button's position in buttons matches its value's index because both lists are
				// filled in the same order.
				string val = setting.values[buttons.IndexOf(selected)];
				titleLabel.text = ScriptLocalization.Get(title) + ": " + GetHumanText(val);
				UpdateButtons();

				setting.SetValue(val);
				if (onSelectionChanged != null)
					onSelectionChanged();
			});

			buttons.Add(newButton);
		}

		string currentValue = setting.GetValue();
		// A stored value that is not in the list gives IndexOf -1, which falls back to the last
		// button; with three values that is index 2.
		int index = Mathf.Min(setting.values.IndexOf(currentValue), buttons.Count - 1);
		if (index < 0)
			index = buttons.Count - 1;

		selected = buttons[index];
		UpdateButtons();
	}

	private string GetHumanText(string val)
	{
		// Language codes map to their native names and "Social" to "Google" only for the
		// profilePicture setting; any other value is shown as is.
		if (setting.name == "profilePicture" && val == "Social")
			return "Google";
		if (val == "en")
			return "English";
		if (val == "pt-BR")
			return "Português";
		if (val == "fr")
			return "français";
		if (val == "de")
			return "Deutsche";
		if (val == "nl")
			return "Nederlands";
		if (val == "it")
			return "italiano";
		if (val == "es")
			return "Español";
		if (val == "zh")
			return "简体中文";
		if (val == "ja")
			return "日本語";
		if (val == "ko")
			return "한국어";
		if (val == "ru")
			return "русский";
		if (val == "th")
			return "ไทย";
		if (val == "id")
			return "Bahasa indonesia";
		if (val == "ar")
			return "العربية";
		return val;
	}

	public void UpdateButtons()
	{
		titleLabel.text = ScriptLocalization.Get(title) + ": " + GetHumanText(setting.values[buttons.IndexOf(selected)]);
		for (int i = 0; i < buttons.Count; ++i)
		{
			bool interactable = selected != buttons[i];
			buttons[i].GetComponent<Button>().interactable = interactable;

			ButtonHelper helper = buttons[i].GetComponent<ButtonHelper>();
			// Only the selected button gets the inactive state.
			helper.SetTargetState(interactable ? helper.normalState : helper.inactiveState, 1f);
			helper.Animate(1);
		}
	}
} 
