/*
 * Keeps a text label showing the stored amount of one currency type, refreshing it when enabled,
 * when the economy changes, and when a cloud prefs load that is not shared finishes.
 */
using SimpleJson;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CurrencyHelper : MonoBehaviour {
    public CurrencyManager.CurrencyType type;
    public Image currencyIcon;
    public TextMeshProUGUI currencyText;

    private void OnEnable() {
        UpdateAmount();
    }

    void Awake() {
        // Subscriptions last from Awake to OnDestroy, so a disabled object still refreshes its
        // text on these events.
        EconomyHelper.OnEconomyChanged += OnCurrencyChanged;
        CloudPlayerPrefs.OnLoaded += OnCloudLoad;
    }

    void OnDestroy() {
        EconomyHelper.OnEconomyChanged -= OnCurrencyChanged;
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    void OnCloudLoad(CloudPlayerPrefs prefs) {
        if(!prefs.IsShared) {
            UpdateAmount();
        }
    }

    /// <summary>
    /// Updates the visible amount.
    /// </summary>
    public void UpdateAmount() {
        currencyText.text = CurrencyManager.Instance.GetCurrencyAmount(type).ToString();
    }

    private void OnCurrencyChanged() {
        UpdateAmount();
    }
}
