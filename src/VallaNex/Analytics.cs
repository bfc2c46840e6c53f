/*
 * Queues game events as JSON objects in a cache persisted through CloudPlayerPrefs. While the main
 * menu scene is active, it uploads them in size-limited batches signed with an MD5 hash. Event
 * appends entries on Android only. Update calls Upload every UploadInterval seconds, and the
 * response callback rebuilds the cache from unsent, failed and newly added events, then saves it.
 * A successful response also records the server clock offset applied to later event timestamps.
 */
using System;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VallaNex
{
  public class Analytics : MonoBehaviour
  {
    private static Analytics _instance;
    public string ServerUrl = "https://backend.example:9000/event";
    public int MaxPacketBytes = 4096;
    public float UploadInterval = 5f;
    /// <summary>
    /// Milliseconds the server clock is ahead of the local clock, taken from the last successful
    /// response.
    /// </summary>
    private int timestampDiff;
    private bool updating;
    private float updateTimer;
    private JsonArray _cache;

    public static event Action<float> OnResponse;

    /// <summary>
    /// Falls back to searching the scene when no Awake has registered an instance.
    /// </summary>
    public static Analytics Instance
    {
      get
      {
        if (Analytics._instance == null)
          Analytics._instance = UnityEngine.Object.FindObjectOfType<Analytics>();
        return Analytics._instance;
      }
      private set
      {
        Analytics._instance = value;
      }
    }

    public JsonArray cache
    {
      get
      {
        if (this._cache == null)
        {
          try
          {
            // Loaded lazily from saved prefs on first access; any exception while reading or
            // parsing starts an empty cache.
            this._cache = SimpleJson.SimpleJson.DeserializeObject<JsonArray>((string) CloudPlayerPrefs.Instance.GetString("analytics_cache", string.Empty));
          }
          catch (Exception)
          {
            this._cache = new JsonArray();
          }
        }
        return this._cache;
      }
      private set
      {
        this._cache = value;
      }
    }

    private void SaveCache()
    {
      if (CloudPlayerPrefs.Instance == null)
        return;
      // Skipped when no CloudPlayerPrefs instance exists, so the cache then lives only in memory.
      CloudPlayerPrefs.Instance.SetString("analytics_cache", this.cache.ToString());
      CloudPlayerPrefs.Instance.Save();
    }

    private void Awake()
    {
      if (Analytics._instance != null && Analytics._instance != this)
        return;
      Analytics.Instance = this;
      SceneManager.sceneLoaded += this.OnSceneLoaded;
    }

    private void OnDestroy()
    {
      SceneManager.sceneLoaded -= this.OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
      // The cache is saved on every scene load except the main menu.
      if (scene.name == Singleton.mainmenuScene)
        return;
      this.SaveCache();
    }

    public void Event(Analytics.EventType type, string event_data, JsonObject metadata = null)
    {
      // Events from other device types are discarded.
      if (Backend.Instance.deviceType != Backend.DeviceType.ANDROID)
        return;
      long milliseconds = (long) Utils.TimestampSpan().TotalMilliseconds;
      JsonObject saveObject = new JsonObject();
      saveObject["event_type"] = type.ToString();
      saveObject["event_data"] = event_data;
      saveObject["metadata"] = metadata;
      // event_id appends a random number from 0 to 999998 to the local millisecond count: 1000 and
      // 42 give "100042".
      saveObject["timestamp"] = milliseconds + this.timestampDiff;
      saveObject["event_id"] = milliseconds.ToString() + UnityEngine.Random.Range(0, 999999).ToString();
      saveObject["version"] = Application.version;
      this.cache.Add(saveObject);
    }

    private void Upload()
    {
      // The updating flag keeps only one request in flight.
      if (this.updating || this.cache.Count == 0)
        return;
      this.updating = true;
      string SecretKey = "YOUR_ANALYTICS_SECRET_KEY";
      JsonArray itemsToSend = new JsonArray();
      JsonArray itemsLeft = new JsonArray();
      int batchLength = 0;
      for (int index = 0; index < this.cache.Count; ++index)
      {
        // Items are added while the running character count is under the limit, so a batch can
        // overshoot by one item. With a 4096 limit and 1500-character items, three are sent (4500)
        // and the rest wait.
        if (batchLength < this.MaxPacketBytes)
        {
          itemsToSend.Add(this.cache[index]);
          batchLength += ((JsonObject) this.cache[index]).ToString().Length;
        }
        else
          itemsLeft.Add(this.cache[index]);
      }
      // Events added while the request is pending sit beyond this index and are re-appended in the
      // callback.
      int countAtSend = this.cache.Count;
      JsonObject dataToHash = new JsonObject();
      dataToHash["device_id"] = Backend.Instance.myDevice;
      dataToHash["platform"] = (int) Application.platform;
      dataToHash["rank"] = Profile.GetProfile().root.GetInt("rank", 0);
      dataToHash["events"] = itemsToSend;
      // The hash covers the payload serialized without the hash field, with the key appended, and
      // is then added to that same object.
      dataToHash["hash"] = Utils.MD5(dataToHash.ToString() + SecretKey);
      float startTime = Time.realtimeSinceStartup;
      byte[] bytes = System.Text.Encoding.UTF8.GetBytes(dataToHash.ToString());
      Debug.Log("Uploading analytics: " + bytes.Length + " bytes");
      HttpHelper.Instance.WebRequestJson(this.ServerUrl, bytes, null, response =>
      {
        this.updating = false;
        if (response != null && response.GetString("status", string.Empty) == "success")
        {
          long now = (long) Utils.TimestampSpan().TotalMilliseconds;
          // Stores the server-minus-local difference, which Event adds to later timestamps.
          this.timestampDiff = (int) (response.GetLong("server_ts", 0L) - now);
          Debug.Log("Analytics sent ok");
        }
        else
          itemsLeft.AddRange(itemsToSend);
        for (int newIndex = countAtSend; newIndex < this.cache.Count; ++newIndex)
          itemsLeft.Add(this.cache[newIndex]);
        this.cache = itemsLeft;
        this.SaveCache();
        if (Analytics.OnResponse != null)
          Analytics.OnResponse(Time.realtimeSinceStartup - startTime);
      });
    }

    private void Update()
    {
      if (this.updating)
      {
        // The timer is held at zero while a request is pending, so the next interval counts from
        // when the response arrives.
        this.updateTimer = 0.0f;
      }
      else
      {
        this.updateTimer += Time.deltaTime;
        // Uploads happen only in the main menu scene, once more than UploadInterval seconds have
        // passed.
        if (this.updateTimer <= this.UploadInterval || SceneManager.GetActiveScene().name != Singleton.mainmenuScene)
          return;
        this.Upload();
      }
    }

    public enum EventType
    {
      BUSINESS,
      DESIGN,
      PROGRESSION,
      RESOURCE,
      ERROR,
    }
  }
}
