/*
 * Only holds references to two labels and a level image; it has no behaviour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CustomRaceSettingsButton : MonoBehaviour {
    public TextMeshProUGUI settingsText;
    public TextMeshProUGUI lapCount;
    public Image levelImage;
    
}
