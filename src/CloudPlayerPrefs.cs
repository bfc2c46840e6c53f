/*
 * Holds typed key/value game data as six dictionaries of obscured values plus a cache of parsed
 * JSON objects, in a personal instance and a shared one chosen by a serialized flag. Awake
 * registers the instance and loads its own file from persistent data, or, for the shared instance
 * with no file, a Resources asset. CreateBytes first writes the cached JSON into the string
 * dictionary, then serializes the six dictionaries in a fixed order that LoadFromBytes reads back.
 * The same bytes go to disk and to the backend. Backend saves bump an int stored under "version",
 * and backend loads replace local data only when the server's version is newer.
 */
using UnityEngine;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using Utility;
using SimpleJson;

public class CloudPlayerPrefs : MonoBehaviour 
{
	[SerializeField] bool is_shared;
	public bool IsShared { get { return is_shared; } private set { is_shared = value; } }

    public static event System.Action<CloudPlayerPrefs> OnLoaded;

    public static CloudPlayerPrefs Instance { get; private set; }
	public static CloudPlayerPrefs SharedInstance { get; private set; }

    bool mainmenuLoaded;
    private Dictionary<string, JsonObject> jsonCache = new Dictionary<string, JsonObject>();

    void Awake()
    {
        // Crypto keys are set only by the first instance to wake, before either static is
        // assigned, so both instances share one set of keys.
        if (Instance == null && SharedInstance == null)
            InitAnticheat();

        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;

        if (IsShared)
            InitShared();
        else
            InitPersonal();
    }

    void OnDestroy()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            // Pausing writes the local file only when no GameManager exists.
            if (GameManager.Instance == null)
                Save();
        }
    }

    void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        if (IsShared)
            return;

        // The first main menu load is only recorded; each later return to the main menu uploads
        // the personal data.
        bool loaded = scene.name == Singleton.mainmenuScene;
        if (loaded)
        {
            if (mainmenuLoaded)
            {
                SaveToBackend((ok) =>
                {
                    Debug.Log("Save to backend after scene load ("+scene.name+"): "+ok);
                });
            }
            else
            {
                mainmenuLoaded = true;
            }
        }
    }

    void InitAnticheat()
    {
		Debug.Log ("init anticheat");
        // Keys are random for each run, so obscured values in memory differ between runs; saved
        // files hold plain values, so they load regardless of key.
        ObscuredInt.SetNewCryptoKey(Random.Range(1234, int.MaxValue));
        ObscuredFloat.SetNewCryptoKey(Random.Range(1234, int.MaxValue));
        ObscuredString.SetNewCryptoKey(Utils.GetRandomString(32));
    }

    void InitPersonal()
    {
        // A second personal instance neither replaces the first nor loads anything.
        if (Instance == null)
        {
            Instance = this;
            IsShared = false;

            Load();
        }
    }

    void InitShared()
    {
        if (SharedInstance == null)
        {
            SharedInstance = this;
            IsShared = true;

            Load();
        }
    }

    string GetSaveFilePath()
    {
        // Personal and shared data use separate files, so each instance loads and overwrites only
        // its own.
        if (IsShared)
            return Application.persistentDataPath + "/SharedCloudPlayerPrefs.save";

        return Application.persistentDataPath + "/CloudPlayerPrefs.save";
    }

    // data is stored separately for each type, so you can override value with wrong type once
    // stored dictionaries with stored data and types for override purpose
    // obscured wrappers used to encrypt data stored in memory
    public Dictionary<string, ObscuredFloat> floats = new Dictionary<string, ObscuredFloat >();
    public Dictionary<string, ObscuredInt> ints = new Dictionary<string, ObscuredInt>();
    public Dictionary<string, ObscuredString> strings = new Dictionary<string, ObscuredString>();
    public Dictionary<string, List<ObscuredInt>> intList = new Dictionary<string, List<ObscuredInt>>();
    public Dictionary<string, List<ObscuredFloat>> floatList = new Dictionary<string, List<ObscuredFloat>>();
    public Dictionary<string, List<ObscuredString>> stringList = new Dictionary<string, List<ObscuredString>>();

    // Clears all personalData and caching data
    public void ClearAll() { floats.Clear(); strings.Clear(); ints.Clear(); intList.Clear(); floatList.Clear(); stringList.Clear(); jsonCache.Clear(); }

    public void DeleteKey(string key)
    {
        // Removes the key from every typed dictionary and from the JSON cache, so no value of any
        // type survives.
        floats.Remove(key); strings.Remove(key); ints.Remove(key);
        intList.Remove(key); floatList.Remove(key); stringList.Remove(key); jsonCache.Remove(key);
    }

    // get the current value or default if key not found
    public ObscuredFloat GetFloat(string key, float defaultValue = 0) { return floats.ContainsKey(key) ? floats[key] : (ObscuredFloat)defaultValue; }
    /// <summary>
    /// A missing key returns the default as a new obscured value and does not store it.
    /// </summary>
    public ObscuredInt GetInt(string key, int defaultValue = 0) { return ints.ContainsKey(key) ? ints[key] : (ObscuredInt)defaultValue; }
    public ObscuredString GetString(string key, string defaultValue = "") { return strings.ContainsKey(key) ? strings[key] : (ObscuredString)defaultValue; }
    public JsonObject GetJson(string key)
    {
        if (jsonCache.ContainsKey(key))
            return jsonCache[key];

        try
        {
            // A missing key parses "{ }" into an empty object that is cached, so edits to it are
            // kept.
            string str = GetString(key, "{ }");
            var ret = SimpleJson.SimpleJson.DeserializeObject<JsonObject>(str);
            // Callers get the cached object itself; their edits are written into the string
            // dictionary by HandleJsonCache at the next CreateBytes.
            jsonCache[key] = ret;
            return ret;
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.Message);
            // After a parse failure the fresh object is not cached, so edits to it are not saved.
            return new JsonObject();
        }
    }

    public void ChangeFloat(string key, float change, float defaultValue = 0) { float value = GetFloat(key, defaultValue); value += change; SetFloat(key, value); }
    /// <summary>
    /// Reads the value or its default, then adds and stores it; a missing key with default 10 and
    /// change 5 stores 15.
    /// </summary>
    public void ChangeInt(string key, int change, int defaultValue = 0) { int value = GetInt(key, defaultValue); value += change; SetInt(key, value); }
    public List<ObscuredFloat> GetFloatList(string key) { return floatList.ContainsKey(key) ? floatList[key] : new List<ObscuredFloat>(); }
    /// <summary>
    /// A missing key returns a new list that is not stored, so adding to it is not kept; use
    /// AddIntToList instead.
    /// </summary>
    public List<ObscuredInt> GetIntList(string key) { return intList.ContainsKey(key) ? intList[key] : new List<ObscuredInt>(); }
    public List<ObscuredString> GetStringList(string key) { return stringList.ContainsKey(key) ? stringList[key] : new List<ObscuredString>(); }


    // set the new value for the key
    public void SetFloat(string key, float value) { floats[key] = value; }
    public void SetInt(string key, int value) { ints[key] = value; }
    public void SetString(string key, string value) { strings[key] = value; }
    /// <summary>
    /// The list is stored by reference, so later edits to the caller's list change the stored data.
    /// </summary>
    public void SetIntList(string key, List<ObscuredInt> value) { intList[key] = value; }
    public void SetFloatList(string key, List<ObscuredFloat> value) { floatList[key] = value; }
    public void SetStringList(string key, List<ObscuredString> value) { stringList[key] = value; }
    public void SetJson(string key, JsonObject json)
    {
        // Only the cache is updated; GetString for this key returns the previous text until
        // CreateBytes flushes the cache.
        jsonCache[key] = json;
    }

    void HandleJsonCache()
    {
        foreach (var item in jsonCache)
        {
            // Each cached object is serialized and overwrites any string under the same key.
            SetString(item.Key, item.Value.ToString());
        }
    }

    #region Lists

    public void AddIntToList(string listKey, int value)
    {
        // The list is created on first add, so adding needs no prior setup.
        if (!intList.ContainsKey(listKey))
            intList[listKey] = new List<ObscuredInt>();

        intList[listKey].Add(value);
    }

    public void AddFloatToList(string listKey, float value)
    {
        if (!floatList.ContainsKey(listKey))
            floatList[listKey] = new List<ObscuredFloat>();

        floatList[listKey].Add(value);
    }

    public void AddStringToList(string listKey, string value)
    {
        if (!stringList.ContainsKey(listKey))
            stringList[listKey] = new List<ObscuredString >();

        stringList[listKey].Add(value);
    }

    #endregion

    #region HasKey

    /// <summary>
    /// Checks the six typed dictionaries only; a key held only in the JSON cache through SetJson,
    /// and not yet flushed, reports false.
    /// </summary>
    public bool HasKey(string key) { if (floats.ContainsKey(key)) return true; if (strings.ContainsKey(key)) return true; if (ints.ContainsKey(key)) return true; if (intList.ContainsKey(key)) return true; if (floatList.ContainsKey(key)) return true; if (stringList.ContainsKey(key)) return true; return false; }
    // special versions of that function required in some rare cases
    public bool HasFloat(string key) { return floats.ContainsKey(key); }
    public bool HasInt(string key) { return ints.ContainsKey(key); }
    public bool HasString(string key) { return strings.ContainsKey(key); }
    public bool HasFloatList(string key) { return floatList.ContainsKey(key); }
    public bool HasIntList(string key) { return intList.ContainsKey(key); }
    public bool HasStringList(string key) { return stringList.ContainsKey(key); }

    #endregion

    public void Save()
    {
        // Writes only when there is no Backend or its device type is editor; in every other case
        // it logs and returns.
        if (Backend.Instance != null && Backend.Instance.deviceType != Backend.DeviceType.editor)
        {
            Debug.Log("Not saving because client type: " + Backend.Instance.deviceType);
            return;
        }

        try
        {
            // The personal instance also saves the profile first; the shared instance skips it.
            if (!IsShared)
                Profile.GetProfile().Save();

            PlayerPrefs.Save();

            var bytes = CreateBytes();
            var path = GetSaveFilePath();
            // Overwrites the whole file; any exception in the whole sequence is logged and the
            // method returns normally.
            System.IO.File.WriteAllBytes(path, bytes);
            Debug.Log("Saved: " + FriendlyName());
        }
        catch (System.Exception e)
        {
            Debug.LogError("CloudPlayerPrefs could not be saved.");
            Debug.LogException(e);
        }
    }

    void LoadFromResources()
    {
        // Resources.Load returns null when the asset is missing, and the shared data then stays
        // empty.
        var tresources = Resources.Load("SharedPlayerPrefs") as TextAsset;
        if (tresources != null)
            LoadFromBytes(tresources.bytes);
    }

    public string FriendlyName()
    {
        if (IsShared)
            return "Shared";

        return "Personal";
    }

    public void Load()
    {
        try
        {
            // A personal instance with no file stays empty, since only the shared instance falls
            // back to Resources.
            if (System.IO.File.Exists(GetSaveFilePath()))
            {
                LoadFromBytes(System.IO.File.ReadAllBytes(GetSaveFilePath()));
                Debug.Log("Loaded local: " + FriendlyName());
            }
            else if (IsShared)
            {
                LoadFromResources();
                Debug.Log("Loaded from resources: " + FriendlyName());
            }

            
        }
        catch (System.Exception e)
        {
            Debug.LogError("CloudPlayerPrefs could not be loaded");
            Debug.LogException(e);
        }
    }

    public byte[] CreateBytes()
    {
        // Must run first so JSON edits reach the string dictionary before serializing.
        HandleJsonCache();

        var bytes = new List<byte>();
        // This section order must match the read order in LoadFromBytes, or values land in the
        // wrong dictionaries.
        bytes.AddRange(floats.GetBytes());
        bytes.AddRange(ints.GetBytes());
        bytes.AddRange(strings.GetBytes());
        bytes.AddRange(floatList.GetBytes());
        bytes.AddRange(intList.GetBytes());
        bytes.AddRange(stringList.GetBytes());
        return bytes.ToArray();
    }

    public bool LoadFromBytes(byte[] bytes)
    {
        // A single cursor shared by all six GetDictionary calls moves through the sections in
        // order.
        int index = 0;

        try
        {
            // Every section is read into a new dictionary first, so a failure partway through leaves
            // all of them, and the JSON cache, unchanged.
            var loadedFloats = new Dictionary<string, ObscuredFloat>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                // Each value is its own byte array, read from its own offset 0.
                var _index = 0;
                var value = kvp.Value.ReadFloat(ref _index);
                loadedFloats.Add(kvp.Key, value);
            }

            var loadedInts = new Dictionary<string, ObscuredInt>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                var _index = 0;
                var value = kvp.Value.ReadInt(ref _index);
                loadedInts.Add(kvp.Key, value);
            }

            var loadedStrings = new Dictionary<string, ObscuredString>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                var bytesToEncode = kvp.Value;
                // Strings are stored as raw UTF-8 bytes with no length prefix inside the value.
                var value = System.Text.Encoding.UTF8.GetString(bytesToEncode, 0, bytesToEncode.Length);
                loadedStrings.Add(kvp.Key, value);
            }

            var loadedFloatList = new Dictionary<string, List<ObscuredFloat>>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                var _index = 0;
                loadedFloatList.Add(kvp.Key, kvp.Value.GetFloatListFromBytes(ref _index));
            }

            var loadedIntList = new Dictionary<string, List<ObscuredInt>>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                var _index = 0;
                loadedIntList.Add(kvp.Key, kvp.Value.GetIntListFromBytes(ref _index));
            }

            var loadedStringList = new Dictionary<string, List<ObscuredString>>();
            foreach (var kvp in bytes.GetDictionary(ref index))
            {
                var _index = 0;
                loadedStringList.Add(kvp.Key, kvp.Value.GetStringListFromBytes(ref _index));
            }

            // All six are swapped in only after every section parsed, so callers never see
            // half-loaded data.
            floats = loadedFloats; ints = loadedInts; strings = loadedStrings;
            floatList = loadedFloatList; intList = loadedIntList; stringList = loadedStringList;

            // Cleared so that JSON objects cached before the load cannot overwrite the newly
            // loaded strings at the next CreateBytes.
            jsonCache.Clear();

            // Fires on every successful load: from file, from Resources, or from the backend.
            if (OnLoaded != null)
                OnLoaded(this);

            return true;
        }
        catch (System.Exception e)
        {
            // On failure the existing data stays as it was and false is returned.
            Debug.LogException(e);
        }

        return false;
    }

    public int GetVersion()
    {
        // Returns 0 when no version has been stored.
        return GetInt("version");
    }

    void SetVersion(int version)
    {
        SetInt("version", version);
    }

    // requests newest save game version from the backend and overrides local save
    // reports true on success, false if something went wrong
    public void LoadFromBackend(System.Action<bool> callback)
    {
        if (!IsShared)
        {
            // The local version is sent with the request.
            int version = GetVersion();
            Backend.Instance.Load(version, (loadResult) =>
            {
                if (!loadResult.success)
                {
                    callback(false);
                    Debug.LogError("Cloud load failed:" + FriendlyName());
                    return;
                }

                // The server copy is used only if newer: with local 7 and server 7, local data is
                // kept and the result still counts as success.
                if (loadResult.version <= version)
                {   // too old version
                    Debug.Log("Version mismatch: " + loadResult.version + " <= " + version);
                    callback(true);
                    return;
                }

                // Fewer than 5 bytes counts as no usable data, which is success with nothing
                // changed.
                if (loadResult.data == null || loadResult.data.Length < 5)
                {
                    Debug.Log("Cloud data was < 5 bytes");
                    callback(true);
                    return;
                }

                if (!LoadFromBytes(loadResult.data))
                {
                    Debug.LogError("Cloud load failed from " + loadResult.data.Length + " bytes:" + FriendlyName());
                    callback(false);
                    return;
                }

                // Stored after loading because the loaded ints replace the local version value;
                // the local file is then rewritten.
                SetVersion(loadResult.version);
                Save();
                callback(true);
            });
        }
        else
        {
            // Shared data has no version check; any successful load with enough bytes replaces it.
            Backend.Instance.LoadShared((loadResult) =>
            {
                if (!loadResult.success)
                {
                    callback(false);
                    Debug.LogError("Cloud load failed:" + FriendlyName());
                    return;
                }

                if (loadResult.data == null || loadResult.data.Length < 5)
                {
                    Debug.Log("Cloud data was " + (loadResult.data == null ? 0 : loadResult.data.Length) + " bytes");
                    callback(true);
                    return;
                }

                if (!LoadFromBytes(loadResult.data))
                {
                    Debug.LogError("Cloud load failed from " + loadResult.data.Length + " bytes:" + FriendlyName());
                    callback(false);
                    return;
                }

                Save();
                callback(true);
            });
        }
    }

    // dumps whole PlayerPrefs array to backend database and updates it on success
    // you can track if the save process succeeded with callback
    public void SaveToBackend(System.Action<bool> callback = null)
    {
        if (!IsShared)
        {
            // With version 3 stored, the upload is tagged 4; 4 is stored and written locally only
            // on success, so a failure leaves 3 and the next attempt reuses 4.
            var version = GetVersion() + 1;
            Backend.Instance.Save(CreateBytes(), version, (json) =>
            {
                if (json.success)
                {
                    SetVersion(version);
                    Save();
                }

                if (callback != null)
                    callback(json.success);
            });
        }
        else
        {
            // Uploading shared data is refused, and the callback gets false.
            Debug.LogError("Shared can be only saved in Editor");
            if (callback != null)
                callback(false);
        }
    }

    public int GetIntFromList(string key, int i, int defaultVal = 0)
    {
        var list = GetIntList(key);
        // An index past the end returns the default instead of throwing.
        if (list.Count > i)
            return list[i];
        return defaultVal;
    }

    public static void DeleteLocalFiles()
    {
        // Removes every PlayerPrefs key, not just this class's.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();

        // The paths are written out here because this static method cannot call the per-instance
        // GetSaveFilePath; they must match it.
        string sharedPath = Application.persistentDataPath + "/SharedCloudPlayerPrefs.save";
        if (System.IO.File.Exists(sharedPath))
            System.IO.File.Delete(sharedPath);

        string path = Application.persistentDataPath + "/CloudPlayerPrefs.save";
        if (System.IO.File.Exists(path))
            System.IO.File.Delete(path);
    }

    public static void DeleteAndCreateDummyUser()
    {
        DeleteLocalFiles();
        // The device string is the device identifier plus a timestamp, so each call stores a
        // different value under "backend_device".
        PlayerPrefs.SetString("backend_device", SystemInfo.deviceUniqueIdentifier + Utils.Timestamp());
        PlayerPrefs.Save();
    }

    public static void DeleteAndCreateDummyUserWithoutTutorial()
    {
        DeleteLocalFiles();
        PlayerPrefs.SetString("backend_device", SystemInfo.deviceUniqueIdentifier + Utils.Timestamp());
        // Same as DeleteAndCreateDummyUser, but also stores 1 under "skip_tutorial".
        PlayerPrefs.SetInt("skip_tutorial", 1);
        PlayerPrefs.Save();
    }

}
