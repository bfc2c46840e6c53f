/*
 * Shows the cloud-stored key conversion reward in minutes each time the text is enabled, with 60
 * as the default.
 */
using UnityEngine;

public class KeyIAPHelper : MonoBehaviour
{
    public TMPro.TextMeshProUGUI text;

    private void OnEnable()
    {
        text.text = CloudPlayerPrefs.SharedInstance.GetInt("keyConversionTimed_reward", 60).ToString() + " min";
    }
}
