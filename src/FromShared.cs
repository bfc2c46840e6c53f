/*
 * Shows a stored integer once: on Awake, writes prefix, the CloudPlayerPrefs integer under intKey
 * (default 0) and suffix into content.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FromShared : MonoBehaviour
{
    public TextMeshProUGUI content;
    public string intKey;
    public string prefix;
    public string suffix;
    private void Awake()
    {
        if(content != null)
        {
            content.text = prefix + CloudPlayerPrefs.SharedInstance.GetInt(intKey, 0).ToString() + suffix;
        }
    }
}
