/*
 * Startup coordinator for one scene object. In Start it activates Google Play Games, sets up
 * OneSignal push notifications and logs into the backend, retrying every second until login
 * succeeds. After login it uploads the profile, refreshes the clan, loads the personal and shared
 * cloud stores and keeps fetching accounts until that succeeds. Once the personal store has
 * loaded, it processes cached highscores, may start a social login, registers the OneSignal id and
 * refreshes the stored profile picture ids. Facebook login goes through a web page and is picked
 * up when the app regains focus.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using System;
using System.Collections.Generic;
using SimpleJson;

public class StartupHelper : MonoBehaviour {
	/// <summary>
	/// Set by the first Awake only. A later instance logs an error and leaves it unchanged.
	/// </summary>
	public static StartupHelper Instance;
	
	public string GoogleProjectNumber;
	
	public string OneSignalIdentifier;

	/// <summary>
	/// Set by CheckMultipleAccounts after a successful account fetch.
	/// </summary>
	public static bool ShowAccountMenu { get; set; }
	
	/// <summary>
	/// Stored in PlayerPrefs as 1 or 0. After each successful backend login it is recomputed from
	/// whether the profile has a social id.
	/// </summary>
	public bool HasUsedSocial {
		get {
			return PlayerPrefs.GetInt("social_used", 0) > 0;
		} private set {
			PlayerPrefs.SetInt("social_used", value ? 1 : 0);
		}
	}
	
	public bool HasUsedFacebook {
		get {
			return PlayerPrefs.GetInt("social_used", 0) > 0;
		} private set {
			PlayerPrefs.SetInt("social_used", value ? 1 : 0);
		}
	}
	
	bool _firstLaunch = false;
	/// <summary>
	/// On a fresh install the first read finds the default 1 and caches true for the rest of the
	/// session. That same read writes 0, so later sessions get false.
	/// </summary>
	public bool IsFirstLaunch { get {
		if (!_firstLaunch) {
			_firstLaunch = PlayerPrefs.GetInt("first_launch", 1) > 0;
			PlayerPrefs.SetInt("first_launch", 0);
		}
		return _firstLaunch;
	}}
	
	void Awake() {
		if (Instance == null) {
			Instance = this;
			SettingsManager.Setting.OnSettingChanged += OnSettingsChanged;
		} else {
			Debug.LogError("Singleton Awake() is called even though should be destroyed");
		}
	}

	void OnDestroy() {
		SettingsManager.Setting.OnSettingChanged -= OnSettingsChanged;
	}

	/// <summary>
	/// The push subscription follows whether the setting reads "On". A profilePicture change stores
	/// both picture ids again under the new choice.
	/// </summary>
	void OnSettingsChanged(string key) {
		if (key == "pushNotifications") {
			OneSignal.SetSubscription(SettingsManager.GetString("pushNotifications") == "On");
		} else if (key == "profilePicture") {
			UpdateProfilePics();
		}
	}
	
	void Start () {
		ActivateGooglePlay();
		ActivatePushNotifications();
		BackendLogin();
	}
	
	void OnBackendLogin() {
		Debug.Log("Backend login successfull: "+Profile.GetProfile().GetUsername() + "(" + Backend.Instance.myDevice+ ")");
		
		ProfileHelper.Upload();
		
		ClanHelper.Refresh((Backend.JsonResponse resp) => {
			if (!resp.success) {
				Debug.LogError("Clan refresh error");
			}
		});
		
		CloudPlayerPrefs.Instance.LoadFromBackend((bool ok) => {
			Debug.Log("Personal cloud load: "+ok);
			
			HighscoreHelper.ProcessCache();
			
			// Because of short-circuit evaluation, IsFirstLaunch is not read when HasUsedSocial is
			// true, so the first_launch flag is not cleared on that run.
			if (HasUsedSocial || IsFirstLaunch) {
				if (!Social.localUser.authenticated) {
					SocialLogin();
				}
			}
			
			OneSignal.GetIdsAvailable((string userID, string pushToken) => {
				Debug.Log("Set onesignal id: "+userID);
				ProfileHelper.SetObject("onesignal", userID, true);
				ProfileHelper.Upload();
			});
			
			
			UpdateProfilePics();
		});
		
		CloudPlayerPrefs.SharedInstance.LoadFromBackend((bool ok) => {
			Debug.Log("Shared cloud load: "+ok);
		});
		
		UpdateAccounts();
	}
	
	/// <summary>
	/// Calls itself again through Invoke every second until a fetch succeeds, with no limit on
	/// attempts.
	/// </summary>
	void UpdateAccounts() {
		AccountHelper.FetchAccounts((JsonArray accounts) => {
			if (!AccountHelper.AccountsFetchSuccess) {
				Invoke("UpdateAccounts", 1);
			}
		});
	}
	
	void UpdateProfilePics() {
		string fb = Profile.GetProfile().root.GetString("facebook", string.Empty);
		UpdateFacebookProfilePic(fb);
		string social = Profile.GetProfile().root.GetString("social", string.Empty);
		UpdateSocialProfilePic(social);
	}
	
	void ActivatePushNotifications() {
		OneSignal.Init(OneSignalIdentifier, GoogleProjectNumber, HandleNotification);
		OneSignal.SetSubscription(SettingsManager.GetString("pushNotifications") == "On");
	}
	
	static void HandleNotification(string message, Dictionary<string, object> additionalData, bool isActive) {
		Debug.Log("Received push notification: "+ message);
	}
	
	/// <summary>
	/// The flags are refreshed before OnBackendLogin because its cloud-load callback reads
	/// HasUsedSocial. The callback runs after either branch, once per attempt this call started.
	/// </summary>
	public void BackendLogin(Action<bool> callback = null) {
		Backend.Instance.Login((bool success) => {
			if (success) {
				HasUsedFacebook = !string.IsNullOrEmpty(Profile.GetProfile().root.GetString("facebook"));
				HasUsedSocial = !string.IsNullOrEmpty(Profile.GetProfile().root.GetString("social"));
				OnBackendLogin();
			} else {
				// The retry runs through Invoke, which calls only a method without parameters, so
				// the callback is not carried over. The callback is still called with false after
				// every failure.
				Invoke("RetryBackendLogin", 1.0f);
			}
			
			if (callback != null) {
				callback(success);
			}
		});
	}
	
	void RetryBackendLogin() { BackendLogin(); }

	/// <summary>
	/// Keeps the id only when the setting is "Facebook" or "Auto". With "Social", an empty string
	/// is stored instead. Uploads on every call.
	/// </summary>
	void UpdateFacebookProfilePic(string id) {
		string profilePictureType = SettingsManager.GetString("profilePicture");
		bool save = profilePictureType == "Facebook" || profilePictureType == "Auto";
		ProfileHelper.SetObject("facebook", save ? id : string.Empty);
		ProfileHelper.Upload();
	}
	
	void UpdateSocialProfilePic(string id) {
		string profilePictureType = SettingsManager.GetString("profilePicture");
		bool save = profilePictureType == "Social" || profilePictureType == "Auto";
		ProfileHelper.SetObject("social", save ? id : string.Empty);
		ProfileHelper.Upload();
	}
	
	/// <summary>
	/// firstTimeUser is read before the flag is set, so only the first Facebook login checks for
	/// several accounts. PlayerPrefs.Save writes the flag to disk.
	/// </summary>
	void OnFacebookLogin(string id) {
		bool firstTimeUser = !HasUsedFacebook;
		HasUsedFacebook = true;
		ProfileHelper.SetObject("facebook", id, true);
		UpdateFacebookProfilePic(id);		
		Debug.Log("Facebook ID: "+id);
		
		if (firstTimeUser) {
			CheckMultipleAccounts();
		}
		
		PlayerPrefs.Save();
	}
	
	/// <summary>
	/// Retries every second until the fetch succeeds. After that, 2 accounts show the account menu
	/// and 1 account hides it.
	/// </summary>
	void CheckMultipleAccounts() {
		AccountHelper.FetchAccounts((JsonArray accounts) => {
			if (!AccountHelper.AccountsFetchSuccess) {
				Invoke("CheckMultipleAccounts", 1);
			} else {
				ShowAccountMenu = accounts.Count > 1;
			}
		});
	}
	
	void OnSocialLogin(string id) {
		bool firstTimeUser = !HasUsedSocial;
		HasUsedSocial = true;
		Debug.Log("google login finished, start refresh account");
		ProfileHelper.SetObject("social", id, true);
		// Only a profile that still has the default name "Player" takes the platform user name.
		if (Profile.GetProfile().GetUsername() == "Player") {
			ProfileHelper.SetObject("username", Social.localUser.userName, true);
		}
		UpdateSocialProfilePic(id);
		UpdateFriends((bool friendUpdateOk) => {
			Debug.Log("Update friends after social: " + friendUpdateOk);
		});
		
		if (firstTimeUser) {
			CheckMultipleAccounts();
		}
		PlayerPrefs.Save();
	}
	
	public void SocialLogin(Action<bool> callback = null) {
		if (Social.localUser.authenticated) {
			Debug.Log("google login: already authenticated, start login");
			OnSocialLogin(Social.localUser.id);
			if (callback != null) callback(true);
		} else {
			Debug.Log("google login: not authenticated, start authenticate");
			Social.localUser.Authenticate((bool success) => {
				// An id of "1000" counts as a failure and skips OnSocialLogin, but the callback
				// still receives the raw success value.
				if (success && Social.localUser.id != "1000") {
					Debug.Log("google login: authenticate success");
					OnSocialLogin(Social.localUser.id);
				} else {
					Debug.LogError("google login: authenticate error");
				}
				if (callback != null) callback(success);
			});
		}
	}
	
	SimpleJson.JsonObject FindAccount(JsonArray accounts) {
		return (SimpleJson.JsonObject) accounts[0];
	}
	
	/// <summary>
	/// Uses the default Play Games configuration. Activate makes Play Games the platform behind
	/// Social.localUser, and its debug logging follows Debug.isDebugBuild.
	/// </summary>
	public void ActivateGooglePlay() {
		GooglePlayGames.BasicApi.PlayGamesClientConfiguration config = new GooglePlayGames.BasicApi.PlayGamesClientConfiguration.Builder().Build();
	
		GooglePlayGames.PlayGamesPlatform.InitializeInstance(config);
		GooglePlayGames.PlayGamesPlatform.DebugLogEnabled = Debug.isDebugBuild;
		GooglePlayGames.PlayGamesPlatform.Activate();
	}
	
	/// <summary>
	/// Calls back once in every case, with an empty list when the user is not authenticated or the
	/// friend load fails.
	/// </summary>
	private void GetSocialFriends(Action<List<string>> callback) {
		List<string> friends = new List<string>();
		
		if (!Social.localUser.authenticated) {
			callback(friends);
			return;
		}
		
		Social.localUser.LoadFriends((bool ok) => {
			if (ok) {
				foreach (IUserProfile friend in Social.localUser.friends) {
					friends.Add(friend.id);
				}
			} else {
				Debug.LogError("social friend load error");
			}
			callback(friends);
		});
	}
	
	/// <summary>
	/// Sends the friend ids under "social" only when there is at least one. With none, nothing is
	/// sent and callback is not called.
	/// </summary>
	public void UpdateFriends(Action<bool> callback) {
		GetSocialFriends((List<string> socialFriends) => {
			if (socialFriends.Count > 0) {
				SimpleJson.JsonObject friends = new SimpleJson.JsonObject();
				friends["social"] = socialFriends;
				
				Debug.Log("update friends: "+friends.ToString());
				Backend.Instance.UpdateFriends(friends, callback);
			}
		});
	}

	/// <summary>
	/// Either resume event can run HandleFacebookLogin. The flag is cleared first, so only one of
	/// the two does.
	/// </summary>
	void OnApplicationPause(bool paused) {
		if (!paused && isWaitingForFacebook) {
			isWaitingForFacebook = false;
			HandleFacebookLogin();
		}
	}

	void OnApplicationFocus(bool focus) {
		if (focus && isWaitingForFacebook) {
			isWaitingForFacebook = false;
			HandleFacebookLogin();
		}
	}

	/// <summary>
	/// Reads this device's profile from the backend and treats a non-empty facebook id as a
	/// finished web login.
	/// </summary>
	void HandleFacebookLogin() {
		Backend.Instance.GetPlayerProfile(Backend.Instance.myDevice, (Backend.JsonResponse json) => {
			if (json.success) {
				string fb = json.json.GetJson("profile").GetString("facebook", string.Empty);
				if (!string.IsNullOrEmpty(fb)) {
					Debug.Log("Facebook ok from web login!");
					OnFacebookLogin(fb);
				}
			}
		});
	}

	bool isWaitingForFacebook = false;
	public void WebFacebookLogin() {
		isWaitingForFacebook = true;
		Backend.Instance.OpenWebFacebookLogin();
	}	
}
