using SimpleJson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

public class Backend : MonoBehaviour{
    static Backend _instance;
    
    public DeviceType deviceType;
    string _dev;
    public string MultiplayerVersion{
        get{
            if(!string.IsNullOrEmpty(OverrideMultiplayerVersion))
                return OverrideMultiplayerVersion;
            return Application.version;
        }
    }
    public string myDevice{
        get{
            if(string.IsNullOrEmpty(_dev)){
                long ms = (long)(Utils.TimestampDouble()*1000);
                if (CommandLineHelper.HasCommandlineArgument("testclient"))
                {
                    Debug.Log("Using test device id!");
                    // A test client gets a fresh random id on every run. The millisecond suffix
                    // keeps ids from clashing between runs.
                    _dev = "client_test" + Utils.GetRandomString(10) + ms;
                }
                else if (!string.IsNullOrEmpty(OverrideDeviceId))
                {
                    Debug.Log("Using overrided device id!");
                    _dev = OverrideDeviceId;
                }
                else
                { 
                    // Without an override, the id saved by the setter is used, falling back to the
                    // hardware id. The getter caches it for this process but never writes it to
                    // PlayerPrefs.
                    _dev = PlayerPrefs.GetString("backend_device", SystemInfo.deviceUniqueIdentifier);
                }
            }
            return _dev;
        }
        set{
            _dev = value;
            PlayerPrefs.SetString("backend_device",value);
        }
    }
    public string ServerUrl = "http://api.racing.example";
    public string OverrideDeviceId = string.Empty;
    public string OverrideMultiplayerVersion = string.Empty;
    public int ServerTimeDifference{
        get;
        private set;
    }
    public int ServerTimeStamp{
        get{ return Utils.TimestampInt() + ServerTimeDifference; }
    }

    bool refreshing;
    float refreshStart;

    public static bool HasLoggedIn{
        get;
        private set;
    }
    public static bool IsOldVersion{
        get;
        private set;
    }
    public static bool AccountInUse{
        get;
        private set;
    }
    public static bool LoginFailed
    {
        get;
        private set;
    }
    public static string Message{
        get;
        private set;
    }

    public static int LastLoginResponseTime{
        get;
        private set;
    }
    public string WebFacebookLoginURL = "https://backend.racing.example/fblogin/";
    public string requestSalt = string.Empty;
    public string webFacebookSalt = string.Empty;

    public static event Action<bool> OnLogin;
    public static event Action<JsonObject> OnProfileUpdated;
    public static event Action<bool, int, string> OnMatchmakingRequest;

    public static Backend Instance {
        get{
            // The instance is looked up lazily with FindObjectOfType, so it is null until a
            // Backend exists in the scene.
            if(_instance == null)
                _instance = FindObjectOfType<Backend>();
            return _instance;
        }
        private set{
            _instance = value;
        }
    }
    public enum DeviceType{
        NORMAL,
        TEST_DEVICE, editor, Mobile, ANDROID
    }
    public bool IsOverridedDevice()
    {
        // This is also true when PlayerPrefs holds an id that was set earlier, not only when an
        // override is active.
        return myDevice != SystemInfo.deviceUniqueIdentifier;
    }
    void Awake () {
        // Only the object that Instance resolves to initialises the backend; any other copy of
        // this component does nothing in Awake.
        if(Instance == this) {
            HasLoggedIn = false;
            GetServerIP();
            Debug.Log("Using backend url: " + ServerUrl);
            Debug.Log("Real device: " + SystemInfo.deviceUniqueIdentifier + ", MyDevice: " + myDevice);
        }
    }
    void GetServerIP()
    {
        string host = new Uri(ServerUrl).Host;
        Dns.BeginGetHostEntry(host, OnResolve, null);
    }

    void OnResolve(IAsyncResult ar)
    {
        try
        { 
            IPHostEntry hostInfo = Dns.EndGetHostEntry(ar);
            bool found = false;
            foreach (IPAddress address in hostInfo.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    string oldHost = new Uri(ServerUrl).Host;
                    Debug.Log("Old host:" + oldHost + ", new ip: " + address);
                    // Only the first IPv4 address is used, and the host part of ServerUrl is
                    // replaced by it in place. Every later BackendURL call therefore targets the
                    // address directly, and a repeat resolve just resolves the address itself.
                    ServerUrl = ServerUrl.Replace(oldHost, address.ToString());
                    Debug.Log("New server url with ip: " + ServerUrl);
                    found = true;
                    break;
                }
            }

            // Throwing here sends the "no IPv4 address" case down the same logged retry path as a
            // DNS error.
            if (!found)
                throw new Exception("Ip not found");
        }
        catch(Exception e)
        {
            Debug.LogError(e.Message);

            // The DNS callback may run off Unity's main thread, and Invoke has to be called from
            // it. Any failure, including no IPv4 address, retries after one second with no limit,
            // so resolution keeps going until it succeeds.
            UnityThreadDispatcher.RunOnMainThread(() =>
            {
                Invoke("GetServerIP", 1f);
            });
        }
        
    }
    
    JsonObject GetLoginJson(){
        string password = PlayerPrefs.GetString("backend_password",string.Empty);
        int platform = (int)Application.platform;
        long timestamp = Utils.Timestamp();
        // The server has to rebuild this exact concatenation (device, platform number, timestamp,
        // version, salt) to check the hash. Changing the order or the format of any part breaks
        // login.
        string hash = Utils.MD5(myDevice + platform + timestamp + MultiplayerVersion + requestSalt);
        // The stored password is the player id saved by Login after a successful login. Before
        // that it is empty, so only the salt is hashed.
        string pwHash = Utils.MD5(password + requestSalt);
        return new JsonObject() {
            {"device",myDevice},
            {"realDevice",SystemInfo.deviceUniqueIdentifier },
            {"platform",platform},
            {"timestamp",timestamp},
            {"version",MultiplayerVersion},
            {"hash",hash},
            {"pass",pwHash}};
    }
    string BackendURL(string path){
        string result = ServerUrl + path;
        if(path.Contains("matchmaking"))
        {
            // For matchmaking only, these two server addresses are swapped for the fixed public
            // host. All other paths keep ServerUrl.
            if (ServerUrl.Contains("192.168.1.95") || ServerUrl.Contains("10.0.75.1"))
            {
                result = "http://api.racing.example" + path;
                Debug.Log("Using custom ServerUrl for " + path + " = " + result);
            }
        }


        result = result.Replace("//", "/");
        result = result.Replace(":/", "://");
        // Only one trailing slash is removed.
        if(result.EndsWith("/"))
            result = result.Substring(0,result.Length-1);
        return result;
    }
    string ParseServerUrl(JsonObject json){
        string host = json.GetString("host",string.Empty);
        int port = json.GetInt("port",0);
        string result = host + ":" + port;
        if(!result.StartsWith("http"))
            result = "https://" + result;
        return result;
    }
     public static bool CheckOldVersion(JsonObject response)
    {
        return (response != null && response.GetString("status", string.Empty) == "error" && response.GetString("message", string.Empty) == "OLD_VERSION");
    }
    public static bool CheckAccountInUse(JsonObject response)
    {
        return (response != null && response.GetString("status", string.Empty) == "error" && response.GetString("message", string.Empty) == "ACCOUNT_IN_USE");
    }
    private void HandleResponse(JsonObject response, Action<JsonResponse> callback)
    {
        if (CheckAccountInUse(response))
            AccountInUse = true;
        // IsOldVersion is recomputed on every response, so the most recent reply decides it.
        // AccountInUse is only ever set to true here.
        IsOldVersion = CheckOldVersion(response);
        callback(new JsonResponse(response));
    }

    public void RequestJSON(string url, JsonObject parameters, Action<JsonResponse> callback, WWWForm form = null) {
        // Escaping turns "/" into "%2f", and only that lowercase form is turned back, so path
        // separators survive while other characters in segments such as leaderboard or car names
        // stay escaped. The result is a path only; ServerUrl is added afterwards, unescaped.
        url = WWW.EscapeURL(url).Replace("%2f","/");


        JsonObject jsonObject = GetLoginJson();
        
        // The hash is taken over parameters.ToString(). Both the body and the form "json" field
        // send that same string, so the server hashes exactly what it receives.
        if(parameters != null)
            jsonObject["request_hash"] = Utils.MD5(parameters.ToString() + requestSalt);

        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers["login"] = jsonObject.ToString();

        if (form != null)
        {
            if (parameters != null)
                form.AddField("json", parameters.ToString());

            // The form's content type carries the multipart boundary, and the server cannot split
            // the body without it.
            headers["content-type"] = form.headers["Content-Type"];
            HttpHelper.Instance.WebRequestJson(BackendURL(url), form.data, headers, (json) =>
            {
                HandleResponse(json, callback);
            });
        } 
        else if(parameters != null)
        { 
                // Introduce query parameters to server via body
            byte[] postData = Encoding.UTF8.GetBytes(parameters.ToString());

           HttpHelper.Instance.WebRequestJson(BackendURL(url), postData, headers, (json) =>
           {
               HandleResponse(json, callback);

           });
        }
        else
        {
            HttpHelper.Instance.WebRequestJson(BackendURL(url), null, headers, (json) =>
            {
                HandleResponse(json, callback);
            });
        }
    }
    public bool Refreshing() {
        // The flag expires after 10 seconds of real time, so a reply that never arrives cannot
        // keep Refreshing() true forever.
        if(refreshing && Time.realtimeSinceStartup - refreshStart <= 10.0f)
            return refreshing;
        return false;
    }
    public void Refresh(Action<JsonResponse> callback = null) {
        Debug.Log("Refresh player data");
        refreshing = true;
        refreshStart = Time.realtimeSinceStartup;
        RequestJSON("/login", null, (json) =>
        {
            // Unlike HandleResponse, this overwrites AccountInUse with each login reply, so it can
            // also be cleared.
            AccountInUse = CheckAccountInUse(json.json);
            refreshing = false;
            if (json.success)
            {
                
                JsonObject playerData = json.json.GetJson("player");
                int now = Utils.TimestampInt();
                
                // The offset is in seconds. If the server sends 1010 while the local clock reads
                // 1000, the offset is 10, and ServerTimeStamp adds it to the local time. A missing
                // serverTime falls back to now, which gives 0.
                ServerTimeDifference = playerData.GetInt("serverTime", now) - now;

                Profile.GetProfile().SetRoot(playerData);
                MyPlayer.Me.ID = MyExtensions.GetInt(playerData, "id", 0);

                JsonObject economyData = playerData.GetJson("economy");
                playerData.Remove("economy");
                // Stamped with the local receive time, not server time.
                economyData["timestamp"] = Utils.TimestampInt();
                EconomyHelper.LatestResponse = economyData;
                HasLoggedIn = true;
                // The account is locked only when the client is current and the profile has no
                // lockDeviceId yet.
                if (!IsOldVersion && string.IsNullOrEmpty(Profile.GetProfile().profile.GetString("lockDeviceId", string.Empty)))
                {
                    LockAccount((result) =>
                    {
                        if (!result.success)
                            Debug.LogError("Lock account error");
                    });
                }
            }
            else
            {
                Message = json.message;
            }
            if(callback != null)
                callback(json);
        },null);
    }
    public void RefreshManual(Action<JsonResponse> callback,int maxTries = 3)
    {
        Debug.Log("Refresh player data");
        // This sends the same login request as Refresh but applies nothing from the reply. It does
        // not update the profile, the time offset, HasLoggedIn or AccountInUse.
        refreshing = true;
        refreshStart = Time.realtimeSinceStartup;
        RequestJSON("/login", null, (json) =>
        {
            refreshing = false;
            if (callback != null)
                callback(json);
        }, null);
    }
    
    public void Login(Action<bool> callback){
        // Flags are cleared first so a result from an earlier login cannot carry over into this
        // one.
        AccountInUse = false;
        LoginFailed = false;
        HasLoggedIn = false;
        Debug.Log("Login with " + myDevice);
        System.DateTime start = DateTime.UtcNow;
        Refresh((result) => {
                LastLoginResponseTime = (int)(DateTime.UtcNow - start).TotalMilliseconds;
                
                bool success = false;
                if(result.success){
                    JsonObject playerInfo = Profile.GetProfile().root;
                    success = true;
                    PlayerPrefs.SetString("backend_password",playerInfo.GetString("id",string.Empty));
                    PlayerPrefs.Save();
                    Debug.Log(playerInfo);
                    
                }
                else if(!result.connectionError)
                {
                    // Runs after Refresh has set AccountInUse from the same reply. LoginFailed is
                    // only raised for a server-side rejection that is not "account in use";
                    // connection errors leave it false.
                    LoginFailed = !AccountInUse;
                }
                if(OnLogin != null)
                    OnLogin(success);
                if(callback != null)
                    callback(success);
            });
    }
    
    public void PostHighScore(string leaderboardName, float score, JsonObject metadata, string carName, Action<JsonResponse> callback){
        JsonObject json = new JsonObject();
        json["score"] = score;
        json["filter"] = carName;
        json["metadata"] = metadata;
        RequestJSON("/highscores/post/" + leaderboardName, json, callback);
    }

    public void UpdateProfile(JsonObject profile, Action<bool, JsonResponse> callback){
        RequestJSON("/profile/update/", profile, (json) => {
                if(callback != null)
                    callback(json.success,json);
                if(json.success)
                {
                    if (OnProfileUpdated != null)
                        OnProfileUpdated(profile);
                }
            });
    }

    public void UpdateFriends(JsonObject friends, Action<bool> callback){
        JsonObject json = new JsonObject();
        json["friends"] = friends;
        RequestJSON("/friends/update/", json, (result) => {
                if(callback != null)
                    callback(result.success);
            });
    }
    public void GetHighscores(string leaderboardName, string country, int rangeStart, int scoreCount, string filterData, Action<JsonResponse> callback){
        if(string.IsNullOrEmpty(country))
            country = "ALL";
        // The range is inclusive. rangeStart 1 with scoreCount 10 gives "1-10"; a scoreCount of 0
        // gives "1-0".
        string range = rangeStart + "-" + (rangeStart + scoreCount - 1);
        RequestJSON("/highscores/list/" + leaderboardName + "/" + country + "-" + filterData + "/" + range, null, callback);
    }
    public void GetFriendScores(string leaderboardName, Action<JsonResponse> callback){
        RequestJSON("/highscores/list/friends/" + leaderboardName, null, callback);
    }
    public void GetMetadata(int highscoreID, Action<JsonResponse> callback){
        RequestJSON("/highscores/metadata/" + highscoreID, null, callback);
    }
    public void GetGhostScore(string leaderboardName, string carName, Action<JsonResponse> callback)
    {
        RequestJSON("/highscores/ghost/" + leaderboardName + "/" + carName, null, callback);
    }
    public void GetPlayerHighscore(string leaderboardName, string playerID, Action<JsonResponse> callback)
    {
        RequestJSON("/highscores/show/" + leaderboardName + "/" + playerID, null, callback);
    }
    public void Save(byte[] data, int version, Action<JsonResponse> callback) {
        JsonObject json = new JsonObject();
        json["version"] = version;
        
        WWWForm form = new WWWForm();
        // The payload is compressed with CLZF2. Load and LoadShared decompress with the same
        // codec, so both sides have to change together.
        form.AddBinaryData("save",CLZF2.Compress(data));

        RequestJSON("/save", json, callback,form);
    }

    public void SaveShared(byte[] data, Action<JsonResponse> callback)
    {
        WWWForm form = new WWWForm();
        form.AddBinaryData("save", CLZF2.Compress(data));

        RequestJSON("/save/shared", null, callback, form);
    }
    public void LoadShared(Action<LoadResult> callback)
    {
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("content-type", "application/json");
        
        HttpHelper.Instance.WebRequest(BackendURL("/load/shared"), null, headers, (www) =>
        {
            LoadResult result = new LoadResult();
            if (www != null && string.IsNullOrEmpty(www.error))
            {
                byte[] bytes = www.bytes;
                if (bytes != null && bytes.Length > 0)
                {
                    try
                    {
                        bytes = CLZF2.Decompress(bytes);
                        result.data = bytes;
                        result.success = true;
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("CLZF2 decompression failed, bytes: " + www.bytes.Length);
                        Debug.LogError(www.error);
                        Debug.LogException(e);
                    }
                }
                else
                {
                    Debug.LogError("LoadShared: bytes null");
                }
            }
            else
            {
                Debug.LogError("load shared failed, www null or error");
            }
            callback(result);
        });
    }
    public void Load(int minVersion, Action< LoadResult> callback){
        LoadResult result = new LoadResult();
        RequestJSON("/load", null, (json) => {
            if(!json.success){
                callback(result);
                return;
            }
            if(json.json.ContainsKey("save")){
                JsonObject save = (JsonObject) json.json["save"];
                    
                result.version = int.Parse(save["version"].ToString());
                
                // A cloud version at or below minVersion counts as success but leaves data null.
                // Callers must tell this apart from a real download.
                if(result.version <= minVersion){
                    result.success = true;
                    callback(result);
                    return;
                }

                Dictionary<string, string> headers = new Dictionary<string, string>();
                // This binary request bypasses RequestJSON, so it builds the login header itself
                // and carries no request_hash.
                headers["login"] = GetLoginJson().ToString();
                headers["content-type"] = "application/json";


                HttpHelper.Instance.WebRequest(BackendURL("/load/binary"), null, headers, (www) =>
                {
                    if (www != null)
                    {
                        byte[] bytes = www.bytes;
                        try
                        {
                            bytes = CLZF2.Decompress(bytes);
                            result.data = bytes;
                            result.success = true;
                            callback(result);
                        }
                        catch (Exception)
                        {
                            Debug.LogError("CLZF2 decompression failed");
                            callback(result);
                        }
                    }
                    else
                    {
                        Debug.LogError("www is null");
                        callback(result);
                    }
                });
            }
            else{
                Debug.Log("No cloud save found");
                // With no cloud save, success comes with an empty array rather than null, which
                // separates "nothing stored" from "not downloaded".
                result.success = true;
                result.data = new byte[0];
                callback(result);
            }
            
        },null);
    }

    public void GetFriends(bool sortByLegendaryTrophies, Action<JsonResponse> callback)
    {
        string url = "/friends";
        if(sortByLegendaryTrophies)
            url += "/true";
        
        RequestJSON(url, null, callback, null);
    }
    
    public void EndRankedGame(string game_id, float score, Action<JsonResponse> callback, JsonObject botScores = null){
        JsonObject json = new JsonObject();
        json["score"] = score;
        json["game_id"] = game_id;
        json["bot_times"] = botScores;
        RequestJSON("/game/end", json, callback, null);
    }

    public void GetRankings(string range, string country, Action<JsonResponse> callback)
    {
        RequestJSON(string.Format("/rank/list/{0}/{1}",range, country), null, callback, null);
    }
    public void GetRankings(string range, string country, bool useLegendaryTrophies, Action<JsonResponse> callback)
    {
        string url = string.Format("/rank/list/{0}/{1}", range, country);
        if (useLegendaryTrophies)
            url += "/true";

        RequestJSON(url, null, callback, null);
    }
    public void GetPlayerProfile(string device, Action<JsonResponse> callback)
    {
        RequestJSON("/profile/" + device, null, callback,null);
    }

    public void GetDailyChallenge(Action<JsonResponse> callback)
    {
        RequestJSON("/challenge/daily", null, callback, null);
    }

    public void OpenWebFacebookLogin()
    { 
        Application.OpenURL(WebFacebookLoginURL + myDevice + "/" + Utils.MD5(myDevice + webFacebookSalt));
    }
    public void ChangeAccount(string facebook, string social, Action<JsonResponse> callback)
    {
        JsonObject json = new JsonObject();
        json["facebook"] = facebook;
        json["social"] = social;
        RequestJSON("/accounts/change", json, callback);
    }

    public void GetNews(Action<JsonResponse> callback){
        RequestJSON("/news", null, callback,null);
    }
    public void StatusCheck(Action<bool> callback)
    {
        RequestJSON("/status/check", null, (result) =>
        {
            // A status below 1, or a missing one (defaulting to 0), reports the server as down
            // even when the request succeeded.
            callback(result.success && !(result.json.GetInt("server_status", 0) < 1));
        },null);
    }
    public void BackendPurchase(JsonObject input, Action<JsonResponse> callback)
    {
        RequestJSON("/economy/purchase", input, callback);
    }

    public void Matchmaking(Action<JsonResponse> callback)
    {
        JsonObject json = new JsonObject();
        var start = DateTime.UtcNow;
        json["version"] = MultiplayerVersion;
        JsonObject playerInfo = new JsonObject();
        StoredCar selectedCar = CarManager.Instance.GetSelectedCar();
        playerInfo["car"] = selectedCar.prefabName;
        json["playerInfo"] = playerInfo;
        json["last_game"] = MatchmakingHelper.Instance.LastJoinedRoom;
        RequestJSON("/matchmaking", json, (JsonResponse response) =>
        {
            // Measures the full round trip, including the login header work, for
            // OnMatchmakingRequest.
            int ms = (int)(DateTime.UtcNow - start).TotalMilliseconds;
            string server = response.json.GetJson("match").GetString("server", string.Empty);

            if (OnMatchmakingRequest != null)
                OnMatchmakingRequest(response.success, ms, server);

            callback(response);
            return;
        }, null);
    }
    public void CancelMatchmaking(Action<JsonResponse> callback)
    {
        RequestJSON("/matchmaking/cancel", null, callback);
    }
    public void ClanRequest(JsonObject input, Action<JsonResponse> callback)
    {
        RequestJSON("/clan", input, callback);
    }

    public void ClearMessages(Action<JsonResponse> callback)
    {
        RequestJSON("/messages/clear", null, callback);
    }

    public void FinishCareerRace(int track, int stars, Action<JsonResponse> callback)
    {
        JsonObject json = new JsonObject();
        json["track"] = track;
        json["stars"] = stars;
        RequestJSON("/career/finish", json, callback);
    }

    public void LockAccount(Action<JsonResponse> callback)
    {
        AccountInUse = false;
        LoginFailed = false;
        JsonObject json = new JsonObject();
        json["realDevice"] = SystemInfo.deviceUniqueIdentifier;
        RequestJSON("/account/lock", json, callback);
    }
    void Update () {
    
    }
    public class JsonResponse{
        public bool success = false;
        public bool connectionError = false;
        public JsonObject json = new JsonObject();
        public string message = string.Empty;
        /// <summary>
        /// A null response means the request never got a reply, and it is flagged as a connection
        /// error. A reply without "status" throws inside the try and counts as an ordinary failure
        /// instead.
        /// </summary>
        public JsonResponse(JsonObject response)
        {
            if(response != null){
                json = response;
                try{
                    if(response.ContainsKey("message"))
                        message = response["message"].ToString();
                    // Only the exact status "ok" counts as success.
                    success = response["status"].ToString() == "ok";
                }
                catch(Exception)
                {
                    success = false;
                }
            } else {
                json = new JsonObject();
                success = false;
                connectionError = true;
            }
            // Every failure is logged, even when the message is empty.
            if(!success)
                Debug.LogError(message);
        }
        public override string ToString()
        {
            return json != null ? json.ToString() : "null";
        }
    }
    public class LoadResult{
        public bool success = false;
        public int version = 0;
        public byte[] data = null;
    }
}
