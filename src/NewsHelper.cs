/*
 * Singleton that downloads news once at startup, keeps the entries in News and tracks the highest
 * entry id in NewestID. The last id the player has seen is stored in CloudPlayerPrefs under
 * latestNewsId, and comparing the two drives HasNewMessages, while MarkAsRead moves the stored id
 * up to NewestID.
 */
using System.Collections.Generic;
using UnityEngine;

public class NewsHelper : MonoBehaviour
{
    public static NewsHelper Instance;

    public class NewsItem
    {
        public string subject;
        public string content;
        public System.DateTime timestamp;
    }

    public bool FetchCompleted = false;
    public List<NewsItem> News = new List<NewsItem>();
    public int NewestID = 0;
    public int LatestReadNewsID
    {
        get
        {
            return CloudPlayerPrefs.Instance.GetInt("latestNewsId", 0);
        }
        private set
        {
            CloudPlayerPrefs.Instance.SetInt("latestNewsId", value);
        }
    }

    private void Awake()
    {
        // Only the first instance registers and fetches; later instances do neither.
        if(Instance == null)
        {
            Instance = this;

            Fetch();
        }

    }


    void Fetch()
    {
        Backend.Instance.GetNews((json) => {
            FetchCompleted = json.success;
            if (!json.success)
            {
                Debug.LogError(json.json.ToString());
                // On failure the fetch is scheduled again after one second through Invoke by
                // method name, and this repeats until a fetch succeeds.
                Invoke("Fetch", 1);
                return;
            }

            News.Clear();
            foreach(SimpleJson.JsonObject entry in (SimpleJson.JsonArray)json.json["news"])
            {
                NewsItem item = new NewsItem();
                // The subject shown to the player is read from the version field.
                item.subject = entry.GetString("version");
                item.content = entry.GetString("content");
                item.timestamp = System.DateTime.Parse(entry.GetString("ts"));
                News.Add(item);

                int id = entry.GetInt("id");
                // NewestID only grows and is not reset when the list is cleared and refilled.
                if(id > NewestID)
                {
                    NewestID = id;
                }
            }

        });
    }

    public void MarkAsRead()
    {
        if(NewestID > LatestReadNewsID)
            LatestReadNewsID = NewestID;
    }

    public bool HasNewMessages()
    {
        return NewestID > LatestReadNewsID;
    }

}
