/*
 * Activates the InfoC object once cloud prefs load, if they are shared and DisableInfoc is not set
 * to 1.
 */
using UnityEngine;

public class InfocDisabler : MonoBehaviour
{
    public GameObject InfoC;

    void Awake()
    {
        CloudPlayerPrefs.OnLoaded += OnCloudLoad;
    }

    void OnDestroy()
    {
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    void OnCloudLoad(CloudPlayerPrefs prefs)
    {
        if (prefs.IsShared && prefs.GetInt("DisableInfoc", 0) != 1)
        {
            InfoC.SetActive(true);
        }
    }
}
