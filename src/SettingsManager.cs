/*
 * Holds named settings whose values are stored through CloudPlayerPrefs under "setting" plus the
 * name, falling back to each setting's default. The first instance becomes Instance. It records
 * the native screen resolution once, sets vsync and 60 fps, builds the resolution choices and
 * applies the chosen resolution. The static getters look a setting up by name on Instance, so they
 * depend on that Awake having run.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Globalization;

public class SettingsManager : MonoBehaviour
{
    [Serializable]
    public class Setting
    {
        public string name;
        public string defaultValue;

        public List<string> values = new List<string>();

        public static event Action<string> OnSettingChanged;

        public string GetValue()
        {
            return CloudPlayerPrefs.Instance.GetString("setting" + name, defaultValue);
        }

        public void SetValue(object val)
        {
            string str = val.ToString();
            // A value is accepted when it is in the list, or when the list is empty, which allows
            // any value.
            if (values.Contains(str) || values.Count == 0)
            {
                // The old value is compared before writing, so OnSettingChanged fires only for a
                // real change.
                bool b = GetValue() != str;
                CloudPlayerPrefs.Instance.SetString("setting" + name, str);
                if (b && OnSettingChanged != null)
                {
                    OnSettingChanged(name);
                }
            }
            else
            {
                Debug.LogError("Trying to put value '" + str + "' to setting '" + name + "' and it does not exist in list");
            }
        }

        public int GetInt()
        {
            int res = 0;
            // Text that does not parse gives 0.
            int.TryParse(GetValue(), out res);
            return res;
        }

        public float GetFloat()
        {
            float res = 0;
            // Commas become dots and parsing uses the invariant culture, so "0,5" and "0.5" both
            // give 0.5 in any locale. A failed parse gives 0.
            float.TryParse(GetValue().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out res);
            return res;
        }
    }

    public List<Setting> settings;

    public static SettingsManager Instance { get; private set; }

    static Resolution nativeResolution;

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            // A width of 0 means native resolution has not been captured yet. The field is static,
            // so it keeps its first value for the rest of the run.
            if (nativeResolution.width == 0)
            {
                nativeResolution = Screen.currentResolution;
            }
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = 60;
            Debug.Log("Native resolution " + nativeResolution.width + "x" + nativeResolution.height + (Screen.fullScreen ? " fullscreen" : " windowed"));
            FindResolutions();
            LoadSettings();
        }
    }

    void FindResolutions()
    {
        // Only heights strictly below native are offered, followed by "Native". Native 1080 gives
        // 360p, 480p, 720p and Native. Native 700 gives 360p, 480p and Native.
        int[] resolutions = new int[] { 360, 480, 720, 1080 };
        List<string> resList = new List<string>();
        for (int i = 0; i < resolutions.Length; i++)
        {
            int res = resolutions[i];
            if (nativeResolution.height <= res)
            {
                break;
            }
            else if (nativeResolution.height > res)
            {
                resList.Add(res + "p");
            }
        }
        resList.Add("Native");
        Find("resolution").values = resList;
        // resList always ends with "Native", so every branch sets Native as the default.
        if (nativeResolution.height < 720)
        {
            Find("resolution").defaultValue = resList[resList.Count - 1];
        }
        else if (nativeResolution.height == 720)
        {
            Find("resolution").defaultValue = "Native";
        }
        else
        {
            Find("resolution").defaultValue = "Native";
        }
    }

    void SetResolution()
    {
        Resolution res = ParseResolution();
        Debug.Log("Set resolution " + res.width + "x" + res.height + (Screen.fullScreen ? " fullscreen" : " windowed"));
        Screen.SetResolution(res.width, res.height, Screen.fullScreen);
    }

    public Resolution ParseResolution()
    {
        Resolution res = new Resolution();
        int height;
        // "720p" parses to 720, while "Native" fails to parse and falls back to the native height.
        // The result is never above native.
        if (int.TryParse(GetString("resolution").Replace("p", string.Empty), out height))
        {
            res.height = height;
        }
        else
        {
            res.height = nativeResolution.height;
        }
        if (res.height > nativeResolution.height)
        {
            res.height = nativeResolution.height;
        }
        // Width follows the current window's aspect. Height 720 in a 1920 by 1080 window gives
        // 1280.
        float ratio = (float)Screen.width / (float)Screen.height;
        res.width = (int)((float)res.height * ratio);
        return res;
    }

    public void LoadSettings()
    {
        SetResolution();
    }

    /// <summary>
    /// Linear search by name that returns null when no setting matches.
    /// </summary>
    public Setting Find(string name)
    {
        foreach (var setting in settings)
        {
            if (setting.name == name)
            {
                return setting;
            }
        }
        return null;
    }

    public static string GetString(string name)
    {
        Setting setting = Instance.Find(name);
        return setting.GetValue();
    }

    public static float GetFloat(string name)
    {
        Setting setting = Instance.Find(name);
        return setting.GetFloat();
    }

    public static int GetInt(string name)
    {
        Setting setting = Instance.Find(name);
        return setting.GetInt();
    }
}
