using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GameAnalyticsSDK;
using Servers;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Prefab;
using static TestWorld;

/// <summary>Profile, pictures, sign-in, cloud save, accounts, options, push, analytics.</summary>
public class ProfileTests
{
    [Fact]
    public void TheProfileShowsThePlayerAndARenameIsFilteredFreeOnceThenPriced()
    {
        using (var w = new MenuWorld())
        {
            w.Me.Username = "Racer";
            w.Me.Wins = 7;
            Refresh();
            var data = w.OwnProfile();
            var profile = data.GetComponent<ProfileMenuController>();
            Assert.Equal("Racer", data.Username.text);
            Assert.Equal("7", data.statsRoot.GetChild(2).GetComponentsInChildren<TMPro.TextMeshProUGUI>()[1].text); // wins

            Tap(profile, "OnEditButton");
            Assert.Equal("FREE", profile.namePrice.text);
            profile.nameInput.text = "DarnFast";
            Tap(profile, "OnNameChange");
            Yes();
            Until(() => EconomyHelper.LatestResponse.GetInt("freeNameChanges") == 0);
            Assert.Equal("****Fast", w.Me.Username);

            Tap(profile, "OnEditButton");
            Assert.Equal("100", profile.namePrice.text);
            profile.nameInput.text = "Slow";
            Tap(profile, "OnNameChange");
            Yes(); // 20 diamonds
            Assert.Equal("ERROR_CURRENCY", PopupController.Instance.plainMessage.text);
            Yes();

            w.Me.Diamonds = 150;
            Refresh();
            Tap(profile, "OnEditButton");
            profile.nameInput.text = "Slow";
            Tap(profile, "OnNameChange");
            Yes();
            Until(() => EconomyHelper.LatestResponse.GetInt("diamonds") == 50);
            Assert.Equal("Slow", w.Me.Username);
            Assert.Equal("Slow", data.Username.text);
        }
    }

    [Fact]
    public void TheWordFilterMasksListedWordsOfThreeLettersOrMoreInAnyCase()
    {
        TestWorld.Reset();
        var filter = Filter("darn/heck", "ab", " BLAST ");
        Assert.Equal("**** it, ****! ab *****", filter.Filter("Darn it, HECK! ab blast"));
        Assert.False(filter.IsAcceptable("xxblastxx"));
        Assert.True(filter.IsAcceptable("Fab racer"));
    }

    [Fact]
    public void WebFacebookLoginOpensTheSignInPageAndTheLinkedPictureIsCachedOnDisk()
    {
        using (var w = new MenuWorld())
        {
            var data = w.OwnProfile();
            Tap(data, "OnFacebookButton");
            string device = Backend.Instance.myDevice;
            Assert.Equal("https://backend.racing.example/fblogin/" + device + "/" + Utils.MD5(device), EngineLoop.LastOpenedURL);

            w.Me.Facebook = "fb77"; // what the sign-in page does; then the game comes back
            EngineLoop.ApplicationPause(false);
            Until(() => (string)w.Me.Profile["facebook"] == "fb77");
            Assert.Equal("fb77", Profile.GetProfile().root.GetString("facebook"));

            // The picture's address answers nothing here: Unity's 8 x 8 placeholder is shown and cached on disk.
            Until(() => data.PlayerIcon.sprite != null);
            Assert.Equal(8, data.PlayerIcon.sprite.texture.width);
            string file = Path.Combine(Application.persistentDataPath, "profilepics", "fb77_FACEBOOK_LARGE.png");
            Assert.True(File.Exists(file));
            File.WriteAllBytes(file, new Texture2D(50, 50).EncodeToPNG());
            ((System.Collections.IDictionary)typeof(Profile).GetField("ProfilePictureCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            Assert.Equal(50, Picture("fb77", null, ProfilePictureSize.LARGE).texture.width); // a later start reads the file
        }
    }

    [Fact]
    public void SocialSignInLinksTheAccountNamesThePlayerAndShowsTheServicesPicture()
    {
        using (var w = new MenuWorld())
        {
            var profile = w.OwnProfile();
            Tap(profile, "OnSocialButton"); // not signed in: refused
            EngineLoop.RunFrames(5);
            Assert.Equal("", Profile.GetProfile().root.GetString("social"));
            Assert.Null(Picture(null, "g42"));

            Social.TestSignIn("g42", "Gina");
            Tap(profile, "OnSocialButton");
            Until(() => w.Me.Social == "g42" && (string)w.Me.Profile["social"] == "g42");
            Assert.Equal("Gina", w.Me.Username);
            Assert.Equal(96, Picture(null, "g42").texture.width); // the sign-in service's picture
        }
    }

    [Fact]
    public void ReturningToTheMenuSavesToTheCloudAndOnlyANewerCloudSaveIsLoaded()
    {
        using (var w = new MenuWorld())
        {
            var prefs = CloudPlayerPrefs.Instance;
            prefs.SetInt("laps", 3);
            SceneManager.LoadScene(Singleton.mainmenuScene); // back from a race: the menu's first load was behind the splash
            Until(() => prefs.GetVersion() == 1);
            Assert.Equal(1, w.Me.SaveVersion);

            prefs.SetInt("laps", 9); // another phone saved version 5 with 9 laps
            w.Me.Save = CLZF2.Compress(prefs.CreateBytes());
            w.Me.SaveVersion = 5;
            prefs.SetInt("laps", 3);
            prefs.Save();
            Load(prefs);
            Assert.Equal(9, (int)prefs.GetInt("laps"));
            Assert.Equal(5, prefs.GetVersion());
            prefs.SetInt("laps", 0);
            prefs.LoadFromBytes(File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "CloudPlayerPrefs.save")));
            Assert.Equal(9, (int)prefs.GetInt("laps")); // the local file was written

            w.Me.SaveVersion = 4; // older than the local one: kept as it is
            prefs.SetInt("laps", 2);
            Load(prefs);
            Assert.Equal(2, (int)prefs.GetInt("laps"));
        }
    }

    [Fact]
    public void TheSaveFormatReadsBackEveryKindOfValue()
    {
        TestWorld.Reset();
        var prefs = new GameObject("Prefs").AddComponent<CloudPlayerPrefs>();
        prefs.SetFloat("f", 0.25f);
        prefs.SetInt("i", -7);
        prefs.SetString("s", "ä/\"x\"");
        prefs.AddFloatToList("fl", 1.5f);
        prefs.AddIntToList("il", 3);
        prefs.AddIntToList("il", 4);
        prefs.AddStringToList("sl", "a");
        prefs.SetJson("j", new JsonObject { { "k", 1 } });
        byte[] bytes = prefs.CreateBytes();
        prefs.ClearAll();

        Assert.True(prefs.LoadFromBytes(bytes));
        Assert.Equal(0.25f, (float)prefs.GetFloat("f"));
        Assert.Equal(-7, (int)prefs.GetInt("i"));
        Assert.Equal("ä/\"x\"", (string)prefs.GetString("s"));
        Assert.Equal(1.5f, (float)prefs.GetFloatList("fl").Single());
        Assert.Equal(new[] { 3, 4 }, prefs.GetIntList("il").Select(x => (int)x));
        Assert.Equal("a", (string)prefs.GetStringList("sl").Single());
        Assert.Equal(1, prefs.GetJson("j").GetInt("k"));

        prefs.DeleteKey("j");  // after a read through the JSON accessor
        Assert.True(prefs.LoadFromBytes(prefs.CreateBytes()));
        Assert.False(prefs.HasKey("j"));

        prefs.SetInt("i", 5);  // a save cut short: nothing of it is taken
        Assert.False(prefs.LoadFromBytes(bytes.Take(bytes.Length - 3).ToArray()));
        Assert.Equal(5, (int)prefs.GetInt("i"));
    }

    [Fact]
    public void AnAccountInUseElsewhereIsTakenBackFromTheAccountList()
    {
        using (var w = new MenuWorld())
        {
            w.Me.Profile["lockDeviceId"] = "another-phone";
            Refresh();
            Assert.True(Backend.AccountInUse);
            Until(() => PopupController.Instance.popupHeader.text == "ACCOUNT_IN_USE");
            Yes();

            var item = w.AccountRow(w.Me.Id);
            Assert.EndsWith("(IN USE!)</color>", item.Username.text);
            Assert.True(AccountHelper.AccountsFetchSuccess);
            Tap(item.UseButton);
            Until(() => item == null); // logged in: the list is made again
            Assert.EndsWith("(CURRENT)</color>", w.AccountRow(w.Me.Id).Username.text);
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)w.Me.Profile["lockDeviceId"]);
        }
    }

    [Fact]
    public void AccountsSharingASignInAreListedAndUseSwitchesToTheOther()
    {
        using (var w = new MenuWorld())
        {
            w.Me.Social = "g42";
            Player other = w.NewPlayer("Oldie", 500);
            other.Social = "g42";
            bool logged = false;
            StartupHelper.Instance.BackendLogin(ok => logged = ok); // the next start reads the accounts again
            Until(() => logged && AccountHelper.Accounts.Count == 2);
            w.OwnProfile();
            Open(w.Menu.profile, "OnSwitchAccount", MenuState.ACCOUNT_SELECT);
            var item = w.AccountRow(other.Id);
            Assert.Equal("500", item.Rank.text);

            Tap(item.UseButton);
            Until(() => Profile.GetProfile().GetUsername() == "Oldie");
            Assert.Equal(other.Device, PlayerPrefs.GetString("backend_device", ""));
            Assert.Equal(SystemInfo.deviceUniqueIdentifier, (string)other.Profile["lockDeviceId"]);
        }
    }

    [Fact]
    public void PushIsOnWithItsIdInTheProfileAndOptionsStoreEachSettingOfEachTabTellingItsListeners()
    {
        using (var w = new MenuWorld())
        {
            Assert.Equal(PlayerPrefs.GetString("OneSignalPlayerId", ""), w.Me.OneSignal);
            Assert.True(OneSignal.Subscribed);
            var options = w.Menu.options.GetComponent<OptionsController>();
            Open(w.Menu.mainMenu, "OnOptionsButton", MenuState.OPTIONS);
            try
            {
                Assert.True(options.generalRoot.activeSelf);
                Click(options.languageSelect, 1); // fr
                Assert.Equal("fr", (string)CloudPlayerPrefs.Instance.GetString("settinglanguage"));
                Assert.Equal("French", I2.Loc.LocalizationManager.CurrentLanguage);
                Click(Setting(options.generalRoot, "pushNotifications"), 1); // Off
                Assert.False(OneSignal.Subscribed);

                Tap(options.topBar, "Tab1"); // graphics
                Assert.Equal((false, true), (options.generalRoot.activeSelf, options.graphicsRoot.activeSelf));
                Click(Setting(options.graphicsRoot, "shadows"), 1); // Off
                Assert.Equal("Off", (string)CloudPlayerPrefs.Instance.GetString("settingshadows"));

                Tap(options.topBar, "Tab2"); // audio
                options.soundSlider.slider.value = 0.3f;
                Assert.Equal("0.3", (string)CloudPlayerPrefs.Instance.GetString("settingsound_volume"));
                Assert.Equal(0.3f, SoundManager.Instance.sounds2D.volume);
                Tap(options.topBar, "Tab3"); // about
                Assert.Equal((false, true), (options.audioRoot.activeSelf, options.aboutRoot.activeSelf));
            }
            finally { I2.Loc.LocalizationManager.CurrentLanguage = "English"; }
        }
    }

    [Fact]
    public void AnalyticsEventsGoToGameAnalyticsAndToTheBackendAndWaitWhileItIsDown()
    {
        using (var w = new MenuWorld())
        {
            Backend.Instance.deviceType = Backend.DeviceType.ANDROID; // events are kept on Android only
            var analytics = VallaNex.Analytics.Instance;
            string url = analytics.ServerUrl;
            var down = new BackendServer();
            analytics.ServerUrl = down.Url + "/event";
            down.Dispose();

            bool logged = false;
            StartupHelper.Instance.BackendLogin(ok => logged = ok);
            Until(() => logged);
            AnalyticsManager.Instance.SendEvent("Shop:Opened");
            Assert.Contains("design Shop:Opened", GameAnalytics.Events);
            Assert.Equal("ok", Crasheye.ExtraData["backendLogin"]);
            Assert.Equal(new[] { "BackendLogin:Success", "Shop:Opened" }, analytics.cache.Cast<JsonObject>().Select(e => e.GetString("event_data")));

            EngineLoop.RunFrames(6 * 60); // an upload every 5 s; no answer
            Until(() => CloudPlayerPrefs.Instance.GetString("analytics_cache").ToString().Contains("Shop:Opened"));
            Assert.Equal(2, analytics.cache.Count);

            analytics.ServerUrl = url;
            Until(() => analytics.cache.Count == 0, 10);
            Assert.Equal(2, w.Backend.State.AnalyticsEvents);
        }
    }

    [Fact]
    public void PerformanceSamplesOfBackendCallsAreReportedEveryHalfMinute()
    {
        var report = new System.Net.HttpListener();
        report.Prefixes.Add("http://report.example:80/agent/");
        report.Start();
        using (var w = new MenuWorld())
        {
            var request = report.GetContextAsync();
            Singleton.Instance.gameObject.AddComponent<CheetahImplementation>(); // runs the network library
            Singleton.Instance.gameObject.AddComponent<CheetahPerformance>();
            Refresh(); // a /login call
            EngineLoop.RunFrames(30 * 60);
            Until(() => request.IsCompleted);
            string body = new StreamReader(request.Result.Request.InputStream).ReadToEnd();
            report.Close();

            int sign = body.LastIndexOf("&Sign=");
            Assert.Equal(Utils.MD5(body.Substring(0, sign)).ToUpper(), body.Substring(sign + 6));
            Assert.StartsWith("appId=YOUR_APP_ID&protocolVer=1001&hardid=" + Backend.Instance.myDevice + "&", body);
            Assert.Contains("\"state\":\"200\"", body);
        }
    }

    [Fact]
    public void InfocReportsThroughTheAndroidClassOnceTheSharedConfigAllowsIt()
    {
        TestWorld.Reset();
        AndroidJavaObject.Calls.Clear();
        var singleton = Scenes.Start("http://127.0.0.1:9");
        var infoc = new GameObject("InfoC");
        infoc.SetActive(false);
        infoc.AddComponent<InfocNativeUtil>();
        singleton.AddComponent<InfocDisabler>().InfoC = infoc;
        ExperienceManager.Instance.GetExperienceLevel(); // as the menu's header reads it
        CloudPlayerPrefs.SharedInstance.Load(); // the shared config has no DisableInfoc
        Assert.EndsWith(".UnityInfocUtil.onResume()", AndroidJavaObject.Calls.Single());

        new GameObject("PauseMenu").AddComponent<PauseMenu>().Exit();
        Assert.Matches(@"\.UnityInfocUtil\.reportNeituiSdkApp\(, \w+_racedata, uptime=", AndroidJavaObject.Calls.Last());
        Assert.Contains("&race_status=4&", AndroidJavaObject.Calls.Last());
    }

    /// <summary>A word filter of its own with these lists.</summary>
    static ProfanityFilter Filter(params string[] lists)
    {
        return Part<ProfanityFilter>(new GameObject("Filter").transform, f => f.source.AddRange(lists.Select(l => new TextAsset(l))));
    }

    /// <summary>A profile picture as the game's lists fetch it.</summary>
    static Sprite Picture(string facebook, string social, ProfilePictureSize size = ProfilePictureSize.SMALL)
    {
        Sprite picture = null;
        bool done = false;
        Profile.GetProfilePic(facebook, social, s => { picture = s; done = true; }, size);
        Until(() => done);
        return picture;
    }

    static void Load(CloudPlayerPrefs prefs)
    {
        bool? ok = null;
        prefs.LoadFromBackend(r => ok = r);
        Until(() => ok == true);
    }

    static void Click(SelectionButtonController select, int button)
    {
        Tap(select.buttonRoot.GetChild(button).GetComponent<UnityEngine.UI.Button>());
    }

    static SelectionButtonController Setting(GameObject tab, string name)
    {
        return tab.GetComponentsInChildren<SelectionButtonController>().Single(s => s.name == name);
    }
}

/// <summary>The game logged in, past the splash screen in the main menu.</summary>
sealed class MenuWorld : IDisposable
{
    public readonly BackendServer Backend = TestWorld.StartLoggedIn();
    public readonly MenuStateController Menu;
    public readonly Player Me;

    public MenuWorld()
    {
        Me = TestWorld.Me(Backend);
        Menu = TestWorld.MainMenu();
    }

    public void Dispose() { Backend.Dispose(); }

    /// <summary>Back through the separate windows (their title bar's back) to the bars, the bottom bar's multiplayer tab, then the
    /// multiplayer screen's button that opens the screen; waits until its opening has run.</summary>
    public void FromMulti(string button, GameObject screen)
    {
        for (int i = 0; i < 5 && !Menu.bottomBar.activeInHierarchy; i++)
        {
            Tap(Menu.topBarWindow, "Back");
            EngineLoop.RunFrames(40);
        }
        Tap(Menu.bottomBar, "MULTI");
        Shown(Menu.multiMenu);
        Tap(Menu.multiMenu, button);
        Shown(screen);
    }

    public static void Shown(GameObject screen)
    {
        Until(() => screen.activeSelf);
        EngineLoop.RunFrames(40);
    }

    /// <summary>The header's profile button.</summary>
    public ProfileData OwnProfile()
    {
        Tap(Menu.topBar, "OnProfile");
        Shown(Menu.profile);
        return Menu.profile.GetComponent<ProfileData>();
    }

    public AccountMenuItem AccountRow(int id)
    {
        AccountMenuItem row = null;
        Until(() => (row = Menu.accountSelect.GetComponentsInChildren<AccountMenuItem>().FirstOrDefault(r => r.accountInfo.GetInt("id") == id)) != null);
        return row;
    }

    /// <summary>Another player, made as a new device's first login makes one.</summary>
    public Player NewPlayer(string name, int rank)
    {
        var p = (Player)typeof(BackendServer).GetMethod("NewPlayer", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Backend, new object[] { "device-" + name, DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        p.Username = name;
        p.Rank = rank;
        return p;
    }
}
