/*
 * Binds a slider to a SettingsManager setting: Awake loads the stored float into the slider, and
 * each OnValueUpdate saves the slider value, formats the label by type and notifies
 * OnValueChanged.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SliderSelectionController : MonoBehaviour
{
	public enum SliderValueType { FLOAT, INT, PERCENT, LIST };
	public TextMeshProUGUI optionsTitle;
	public string title = string.Empty;
	public string suffix = string.Empty;
	public string playerPrefsKey = string.Empty;
	public Slider slider;
	public SliderValueType type = SliderValueType.INT;
	public List<string> valueList = new List<string>();

	public Action<float> OnValueChanged;

	private void Awake()
	{
		slider.value = SettingsManager.Instance.Find(playerPrefsKey).GetFloat();
		OnValueUpdate();
	}

	public void OnEnable()
	{
		OnValueUpdate();
	}

	public void OnValueUpdate()
	{
		// The value is saved on every update, including the one from OnEnable.
		SettingsManager.Instance.Find(playerPrefsKey).SetValue(slider.value);
		string val = string.Empty;
		if (type == SliderValueType.FLOAT)
			val = slider.value.ToString();
		else if (type == SliderValueType.INT)
			val = ((int)slider.value).ToString();
		else if (type == SliderValueType.PERCENT)
			val = ((int)(slider.value * 100)).ToString();
		else if (type == SliderValueType.LIST)
		{
			// LIST splits the range into one equal interval per entry; with range 0 to 1 and three
			// entries, 0.5 gives index 1, and 1.0 gives 3, clamped to 2.
			float range = slider.maxValue - slider.minValue;
			float interval = range / (float)valueList.Count;
			int index = (int)(slider.value / interval);
			val = ScriptLocalization.Get(valueList[Mathf.Clamp(index, 0, valueList.Count - 1)]);
		}
		optionsTitle.text = ScriptLocalization.Get(title) + ": " + val + suffix;

		if (OnValueChanged != null)
			OnValueChanged(slider.value);
	}
}
