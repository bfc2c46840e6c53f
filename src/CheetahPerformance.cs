/*
 * Collects network timing samples under numeric protocol codes and uploads them in batches. Event
 * appends a JSON record of time, delay, network type and state to a static per-code list. The
 * hooks subscribed in Awake feed it from HTTP completions, connection results, dropped
 * connections, race ends and matchmaking starts. While the main menu scene is active, Update calls
 * Send every 30 seconds. Send builds one signed body per code into a queue, and SendLoop posts
 * those bodies one after another, each completion removing that code's samples and starting the
 * next post.
 */
using System.Collections.Generic;
using SimpleJson;
using UnityEngine;
using VallaNex;
using UnityEngine.SceneManagement;
using System;
using ALRALOR;

public class CheetahPerformance : MonoBehaviour
{

    /// <summary>
    /// Returns the live endpoint whatever UseTestServer holds; that flag only appears in the send
    /// log.
    /// </summary>
    public static string ServerUrl { get { return LiveServerUrl; } }
    const bool UseTestServer = false;
    const string AppId = "YOUR_APP_ID";
    const string LiveServerUrl = "http://report.example/agent/report";
    const string TestServerUrl = "http://203.0.113.10/agent/report";

    /// <summary>
    /// Pending samples keyed by protocol code, shared by all instances. A list keeps growing until
    /// the completion of that code's upload removes the whole key.
    /// </summary>
    static Dictionary<int, List<JsonObject>> events = new Dictionary<int, List<JsonObject>>();
    /// <summary>
    /// Seconds between uploads, counted only while the main menu scene is active.
    /// </summary>
    const float UploadInterval = 30;
    float timer;

    /// <summary>
    /// Bodies built by Send and waiting to be posted, removed one per SendLoop call.
    /// </summary>
    static Queue<Request> requests = new Queue<Request>();

    class Request
    {
        public int protocol;
        public string content;
    }

    /// <summary>
    /// Joins the pairs as key=value with '&amp;' in the dictionary's enumeration order, inserting
    /// values as they are with no escaping; for example {a:1, b:2} gives "a=1&amp;b=2".
    /// </summary>
    static string GetUrlParams(Dictionary<string, string> dict)
    {
        List<string> list = new List<string>();
        foreach (KeyValuePair<string, string> kvp in dict)
        {
            list.Add(kvp.Key + "=" + kvp.Value);
        }
        return string.Join("&", list.ToArray());
    }

    /// <summary>
    /// Records one sample under protocolCode and creates its list on first use. ping is stored as
    /// text, and callers pass seconds, or 0 when there is no timing.
    /// </summary>
    public static void Event(int protocolCode, float ping, string responseCode)
    {
        if (!events.ContainsKey(protocolCode))
        {
            events[protocolCode] = new List<JsonObject>();
        }

        JsonObject transaction = new JsonObject();
        transaction["time"] = Utils.TimestampMillis().ToString();
        transaction["delay"] = ping.ToString();
        // The network type is read when the sample is recorded, not when the measured request ran.
        switch (Application.internetReachability)
        {
            case NetworkReachability.NotReachable:
                transaction["net"] = "offline";
                break;
            case NetworkReachability.ReachableViaCarrierDataNetwork:
                transaction["net"] = "mobiledata";
                break;
            case NetworkReachability.ReachableViaLocalAreaNetwork:
                transaction["net"] = "wifi";
                break;
        }
        transaction["state"] = responseCode;
        events[protocolCode].Add(transaction);
    }

    /// <summary>
    /// Clears the queue first, so bodies not yet posted are dropped and rebuilt from each code's
    /// full current list.
    /// </summary>
    public static void Send()
    {
        requests.Clear();

        // Snapshot of the codes present now; samples for codes first recorded later wait for the
        // next Send.
        List<int> tbr = new List<int>(events.Keys);
        foreach (int prot in tbr)
        {

            JsonObject transactions = new JsonObject();
            transactions["model"] = SystemInfo.deviceModel;
            transactions["list"] = events[prot];

            string str = GetUrlParams(new Dictionary<string, string>
            {
                {"appId", AppId},
                {"protocolVer", prot.ToString()},
                {"hardid", Backend.Instance.myDevice},
                {"version", Application.version},
                {"content", transactions.ToString()}
            });


            // The signature is the uppercase MD5 of the exact parameter string above, so changing
            // the field order or any value changes it.
            string checkSum = Utils.MD5(str).ToUpper();

            // Sign is appended after hashing, so it is not part of the signed text.
            requests.Enqueue(new Request { content = str + "&Sign=" + checkSum, protocol = prot });
        }

        // With an empty queue this does nothing.
        SendLoop();
    }

    /// <summary>
    /// Posts the head of the queue and calls itself again from the completion callback, so the
    /// bodies of one Send go out one after another rather than all at once.
    /// </summary>
    public static void SendLoop()
    {
        if (requests.Count > 0)
        {
            Request req = requests.Dequeue();
            Debug.Log("Sending performance stats to protocol " + req.protocol + ", TestServer: " + UseTestServer);

            NetHandler.Instance.postImmediateHttpTask("Http_Skidstorm", EHttpType.HTTP_POST, ServerUrl, req.content, (HttpResponse resp) =>
             {
                 bool success = true;
                 if (success)
                 {
                     Debug.Log("Performance API HTTP send ok!");
                     // Clears this code's samples once its upload completes.
                     events.Remove(req.protocol);
                 }



                 SendLoop();
             }
             );
        }
    }


    void Awake()
    {
        // These six static subscriptions are removed in OnDestroy, so a destroyed component is not
        // called back.
        HttpHelper.OnRequestCompleted += WebRequestCompleted;
        NetHandler.OnConnected += OnCheetahConnected;
        NetHandler.OnConnectionFailed += OnCheetahConnectionFailed;
        NetHandler.OnConnectionDropped += OnConnectionDropped;
        Race.OnRaceEnd += OnRaceEnd;
        MatchmakingHelper.OnMatchmakingStart += OnMatchmakingStart;
    }




    private void OnCheetahConnectionFailed(string taskLoopName, float time)
    {
        OnCheetahConnection(false, taskLoopName, time);
    }

    private void OnCheetahConnected(string taskLoopName, float time)
    {

        OnCheetahConnection(true, taskLoopName, time);
    }

    void OnDestroy()
    {
        HttpHelper.OnRequestCompleted -= WebRequestCompleted;
        NetHandler.OnConnected -= OnCheetahConnected;
        NetHandler.OnConnectionFailed -= OnCheetahConnectionFailed;
        NetHandler.OnConnectionDropped -= OnConnectionDropped;
        Race.OnRaceEnd -= OnRaceEnd;
        MatchmakingHelper.OnMatchmakingStart -= OnMatchmakingStart;
    }


    void Update()
    {
        // Outside the main menu scene the timer keeps its value and resumes counting when the menu
        // is active again.
        if (SceneManager.GetActiveScene().name == Singleton.mainmenuScene)
        {
            timer += Time.deltaTime;
            if (timer >= UploadInterval)
            {
                timer = 0;
                Send();
            }
        }
    }

    void WebRequestCompleted(HttpHelper.Request req)
    {
        // Only URLs that GetProtocolCode maps are recorded, and the HTTP status is stored as the
        // state.
        int protocolCode = GetProtocolCode(req.url);

        if (protocolCode != 0)
        {
            Event(protocolCode, req.delay, req.httpStatus.ToString());
        }
    }

    /// <summary>
    /// Logs the attempt and sends an analytics event of type ERROR for both success and failure.
    /// Then it maps the four known loop names to codes 1100–1103; any other name produces analytics
    /// only.
    /// </summary>
    void OnCheetahConnection(bool success, string taskLoopName, float time)
    {
        CustomConsole.Log("Connected: " + taskLoopName + ": " + success + " in " + time.ToString("0.000"), false);
        JsonObject json = new JsonObject();
        json["connection"] = taskLoopName;
        json["delay"] = time;
        json["myRegion"] = RegionSelector.ClosestRegion;
        json["gameRegion"] = MultiplayerHelper.CurrentRegion;
        Analytics.Instance.Event(Analytics.EventType.ERROR, "Connection:" + (success ? "Success" : "Failed"), json);
        int protocol = 0;
        switch (taskLoopName)
        {
            case "Skidstorm_Udp": protocol = 1100; break;
            case "Http_Skidstorm": protocol = 1101; break;
            case "WS_Skidstorm_Game": protocol = 1102; break;
            case "WS_Skidstorm_OutSide": protocol = 1103; break;
        }

        if (protocol != 0)
        {
            Event(protocol, time, success ? "ok" : "error");
        }
    }

    /// <summary>
    /// Same mapping as a connection result but onto codes 1200–1203, with delay 0 and the drop
    /// reason stored as the state.
    /// </summary>
    void OnConnectionDropped(string taskLoopName, string reason)
    {
        CustomConsole.Log("Dropped connection " + taskLoopName + " because " + reason, false);
        JsonObject json = new JsonObject();
        json["connection"] = taskLoopName;
        json["reason"] = reason;
        json["myRegion"] = RegionSelector.ClosestRegion;
        json["gameRegion"] = MultiplayerHelper.CurrentRegion;
        Analytics.Instance.Event(Analytics.EventType.ERROR, "Connection:Dropped", json);
        int protocol = 0;
        switch (taskLoopName)
        {
            case "Skidstorm_Udp": protocol = 1200; break;
            case "Http_Skidstorm": protocol = 1201; break;
            case "WS_Skidstorm_Game": protocol = 1202; break;
            case "WS_Skidstorm_OutSide": protocol = 1203; break;
        }

        if (protocol != 0)
        {
            Event(protocol, 0, reason);
        }
    }

    /// <summary>
    /// Removes the backend base URL wherever it appears in the string and collapses any path that
    /// starts with /rank/list or /highscores/list to the bare path. The switch then needs an exact
    /// match: base + "/rank/list?page=2" gives 1004, while "/login?x=1" gives 0 and is not
    /// recorded.
    /// </summary>
    int GetProtocolCode(string url)
    {
        url = url.Replace(Backend.Instance.ServerUrl, string.Empty);
        if (url.StartsWith("/rank/list"))
        {
            url = "/rank/list";
        }
        else if (url.StartsWith("/highscores/list"))
        {
            url = "/highscores/list";
        }

        switch (url)
        {
            case "/login": return 1001;
            case "/economy/purchase": return 1002;
            case "/matchmaking": return 1003;
            case "/rank/list": return 1004;
            case "/highscores/list": return 1005;
            default: return 0;
        }
    }

    /// <summary>
    /// Only multiplayer races still in a room are reported. The average ping is converted from ms
    /// to seconds, so 85 ms is stored as 0.085.
    /// </summary>
    void OnRaceEnd()
    {
        if (GameManager.GlobalSettings.IsMultiplayer && MultiplayerHelper.IsInRoom)
        {
            Stats ping = MultiplayerHelper.GetAveragePingMs();
            Debug.Log("Average ping for race: " + ping.ToString());
            Event(1300, ((float)ping.avg) / 1000, "ok");

            JsonObject json = new JsonObject();
            json["myRegion"] = RegionSelector.ClosestRegion;
            json["gameRegion"] = MultiplayerHelper.CurrentRegion;
            json["avg"] = ping.avg;
            json["min"] = ping.min;
            json["max"] = ping.max;
            Analytics.Instance.Event(Analytics.EventType.ERROR, "Connection:Ping", json);
        }
    }

    void OnMatchmakingStart()
    {
        // Matchmaking starts have no timing, so delay is 0.
        Event(1006, 0, "ok");
    }
}
