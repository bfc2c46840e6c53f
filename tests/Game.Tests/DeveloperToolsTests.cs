using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RaycastPrecalc;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The makers' tools, each started from where its user starts it.</summary>
public class DeveloperToolsTests
{
    [Fact]
    public void CarWindowFromTheMenuDrawsTheSceneCarsWheelSettings()
    {
        TestWorld.Reset();
        var car = Inactive("Car").AddComponent<ArcadeCarController>();
        car.gameObject.AddComponent<Rigidbody>();
        car.enabled = false; // edit mode: the car's scripts do not run
        foreach (string name in new[] { "TireRL", "TireRR" })
        {
            var tire = Inactive(name, car.transform).AddComponent<TireController>();
            tire.enabled = false;
            tire.tireSize = 0.45f;
            tire.gameObject.SetActive(true);
            car.tires.Add(tire);
        }
        // The car is woken last, once car.tires holds both tires.
        car.gameObject.SetActive(true);

        // The window is opened the way the editor menu opens it, through the one public static
        // method carrying the "Window/Car Window" item. Single fails if two methods claim that
        // item.
        var menuItem = typeof(CarWindow).GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Single(m => m.GetCustomAttributes<MenuItem>().Any(a => a.menuItem == "Window/Car Window"));
        menuItem.Invoke(null, null);
        CarWindow.instance.OnGUI(); // the editor repaints the window

        Assert.Equal("Car", CarWindow.instance.titleContent.text);
        // Only tireSize was set above. The suspension distance of 1 and the force multiplier of 50
        // are the tires' own values, and the labels come per tire in car.tires order.
        Assert.Equal(new[] { "Vehicle Settings", "TireRL", "Suspension distance: 1", "Force multiplier: 50", "Tire size: 0.45",
            "TireRR", "Suspension distance: 1", "Force multiplier: 50", "Tire size: 0.45" }, EngineLoop.GuiLabels);
    }

    [Fact]
    public void RaycastPrecalculateBakesATrackMeshThatRaycastFastHitsAndItsPropertyCells()
    {
        TestWorld.Reset();
        // A 10 x 10 flat track of 2 x 2 quads (8 triangles), placed at (100, 3, 50).
        var mesh = new Mesh();
        // There are 3 x 3 vertices 5 apart, so local x and z run 0, 5 and 10. The track therefore
        // covers x 100 to 110 and z 50 to 60 at height 3.
        var verts = new Vector3[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) verts[i * 3 + j] = new Vector3(i * 5, 0, j * 5);
        var tris = new List<int>();
        for (int i = 0; i < 2; i++)
            for (int j = 0; j < 2; j++)
                tris.AddRange(new[] { i * 3 + j, i * 3 + j + 1, (i + 1) * 3 + j, (i + 1) * 3 + j, i * 3 + j + 1, (i + 1) * 3 + j + 1 });
        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();
        var track = Inactive("Track");
        track.transform.position = new Vector3(100, 3, 50);
        track.AddComponent<MeshCollider>().sharedMesh = mesh;
        var precalc = track.AddComponent<RaycastPrecalculate>();
        precalc.triangleData = new Triangle[0]; // as a scene saved before baking holds it
        track.SetActive(true);

        var zone = new GameObject("Gravel");
        zone.transform.position = new Vector3(101, 3, 51);
        // The zone's two vertices span (0,0,0) to (2,1,2). Placed at (101,3,51), it reaches x 101
        // to 103 and z 51 to 53, so (102,3,52) lies inside and (109.9,3,59.9) lies outside.
        zone.AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(2, 1, 2) } };
        zone.AddComponent<TrackProperty>();

        precalc.Precalculate();

        // There is one entry per triangle: 2 x 2 quads of 2 triangles each.
        Assert.Equal(8, precalc.triangleData.Length);
        Assert.Equal(36, precalc.gridData.Length);
        HitInfo hit;
        Assert.True(precalc.RaycastFast(-1, new Vector3(103, 4, 51), new Vector3(103, 2, 51), out hit));
        Assert.Equal(new Vector3(103, 3, 51), hit.point);
        // The segment is 2 long and is hit half way along, so distance is the fraction along the
        // segment, not metres.
        Assert.Equal(0.5f, hit.distance, 3);
        Assert.Equal(Vector3.up, hit.normal);
        // This raycast is seeded with the last hit's triangle, but the new point lies in the
        // opposite quad (local 8, 8 against 3, 1), so the search has to leave that triangle.
        Assert.True(precalc.RaycastFast(hit.triangleID, new Vector3(108, 4, 58), new Vector3(108, 2, 58), out hit));
        Assert.Equal(new Vector3(108, 3, 58), hit.point);
        // This is the same line reversed: a triangle counts only when it is met from its upper
        // side.
        Assert.False(precalc.RaycastFast(-1, new Vector3(103, 2, 51), new Vector3(103, 4, 51), out hit)); // from below
        // x 111 is 1 past the track's edge at 110.
        Assert.False(precalc.RaycastFast(-1, new Vector3(111, 4, 51), new Vector3(111, 2, 51), out hit)); // beside the track
        Assert.True(precalc.HasProperty(new Vector3(102, 3, 52)));
        Assert.False(precalc.HasProperty(new Vector3(109.9f, 3, 59.9f)));
    }

    [Fact]
    public void ScrollTestMovesItsContentAtItsSpeed()
    {
        TestWorld.Reset();
        var content = new GameObject("Content").transform;
        var go = Inactive("ScrollTest");
        go.AddComponent<ScrollTest>().content = content;
        go.SetActive(true);

        // At 60 frames a second this is 1 s, so the content moves down 10 units a second.
        EngineLoop.RunFrames(60);

        Assert.Equal(-10f, content.localPosition.y, 1);
    }

    [Fact]
    public void ScreenshotHelperWritesAPngOnSpace()
    {
        string dataPath = TestWorld.Reset();
        new GameObject("Camera").AddComponent<Camera>();
        new GameObject("ScreenshotHelper").AddComponent<ScreenshotHelper>();
        // One frame runs first, so the camera and helper have started before the key goes down.
        EngineLoop.Frame();

        Input.SetKey(KeyCode.Space, true);
        EngineLoop.Frame();

        byte[] png = File.ReadAllBytes(Path.Combine(dataPath, "testScreenshot.png"));
        var texture = new Texture2D(1, 1);
        Assert.True(texture.LoadImage(png));
        // The image is 1280 x 720, and the time scale is 1 afterwards.
        Assert.Equal((1280, 720), (texture.width, texture.height));
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void MenuStressTestHelperTapsOnlyButtonsAUserCouldTap()
    {
        TestWorld.Reset();
        int tapped = 0, tappedLocked = 0;
        new GameObject("Play").AddComponent<Button>().onClick.AddListener(() => tapped++);
        var locked = new GameObject("Locked").AddComponent<Button>();
        // The button is not interactable, so the helper must skip it as a user could not tap it.
        locked.interactable = false;
        locked.onClick.AddListener(() => tappedLocked++);
        new GameObject("MenuStressTestHelper").AddComponent<MenuStressTestHelper>();

        // 115 frames is just under 2 s, so the first tap is not due yet.
        EngineLoop.RunFrames(115);
        Assert.Equal(0, tapped);
        // That makes 715 frames in all, about 11.9 s. There is one tap at 2 s, then 3 to 9 more at
        // gaps of 1 to 3 s over the remaining 9.9 s, hence 4 to 10.
        EngineLoop.RunFrames(10 * 60);

        Assert.InRange(tapped, 4, 10); // the first after 2 s, then every 1-3 s
        Assert.Equal(0, tappedLocked);
    }

    [Fact]
    public void GhostViewerWhileGIsHeldStartsTheGhostTestOnTheGhostsTrack()
    {
        TestWorld.Reset(Singleton.mainmenuScene);
        var viewer = Inactive("GhostViewer").AddComponent<GhostViewer>();
        viewer.ghostJson.Add(new TextAsset("{\"name\":\"track3\",\"time\":61.5,\"meta\":{\"car\":\"2.Datsun\",\"ghost\":\"AQID\"}}"));
        viewer.ghostJson.Add(new TextAsset("{\"name\":\"track3\",\"time\":64.0,\"meta\":{\"car\":\"5.Mustang\",\"ghost\":\"BAU=\"}}"));
        viewer.gameObject.SetActive(true);
        // This frame runs with G up, so the viewer does nothing and the menu stays loaded.
        EngineLoop.Frame();
        Assert.Equal(Singleton.mainmenuScene, SceneManager.GetActiveScene().name);

        Input.SetKey(KeyCode.G, true);
        EngineLoop.Frame();

        Assert.Equal("track3", SceneManager.GetActiveScene().name);
        var settings = GameManager.GlobalSettings;
        Assert.Equal(GameManager.RaceType.TESTING, settings.raceType);
        Assert.True(settings.GhostViewMode);
        // Every entry of ghostJson goes into the settings, in the order it was added.
        Assert.Equal(new[] { "2.Datsun", "5.Mustang" }, settings.Ghosts.Select(g => g.metadata.car));
        Assert.Equal(new byte[] { 1, 2, 3 }, settings.Ghost.metadata.ghost);
    }

    [Fact]
    public void EditorTestsRemovesItselfAndItsButtonSendsATestEvent()
    {
        TestWorld.Reset();
        var analytics = NewAnalytics(Backend.DeviceType.ANDROID);
        var tests = new GameObject("EditorTests").AddComponent<EditorTests>();
        EngineLoop.Frame();
        // Unity's == reports a destroyed component as null, but the C# reference still works, so
        // the button handler can still be called after the component has removed itself.
        Assert.True(tests == null);

        tests.UIButton();

        // The event is kept in the cache because the device is ANDROID, and exactly one was sent.
        var sent = (SimpleJson.JsonObject)analytics.cache.Single();
        Assert.Equal("DESIGN", sent["event_type"]);
        Assert.Equal("my:test:event", sent["event_data"]);
    }

    [Fact]
    public void AnalyticsTestbedFiresRandomEventsAndShowsTheirRates()
    {
        TestWorld.Reset(Singleton.mainmenuScene); // analytics upload from the main menu
        using (var server = new Servers.BackendServer())
        {
            server.Start();
            var singleton = NewSingleton(Backend.DeviceType.ANDROID);
            singleton.AddComponent<HttpHelper>();
            singleton.AddComponent<UnityThreadDispatcher>();
            var analytics = singleton.GetComponent<VallaNex.Analytics>();
            analytics.ServerUrl = server.Url + "/event";
            singleton.SetActive(true);
            new GameObject("AnalyticsTestbed").AddComponent<AnalyticsTestbed>();

            EngineLoop.RunFrames(5 * 60); // events every 0.7-2 s; the first upload after 5 s
            Assert.True(EngineLoop.RunUntil(() => EngineLoop.GuiLabels[1] == "Uploads/sec: 0.1", 10));

            // The events that were sent plus those still in the cache are all the testbed fired,
            // and the label divides that count by 10.
            int events = server.State.AnalyticsEvents + analytics.cache.Count;
            Assert.InRange(server.State.AnalyticsEvents, 2, 8);
            Assert.Equal("Events/sec: " + events / 10f, EngineLoop.GuiLabels[0]);
            // The average response time is read from its label and only bounded, since it depends
            // on the local server.
            Assert.InRange(float.Parse(EngineLoop.GuiLabels[2].Substring("Avg response time: ".Length)), 0f, 10f);
        }
    }

    [Fact]
    public void SkinAtlasRendererPacksTheSkinsOfTheCarsInARace()
    {
        TestWorld.Reset("track3");
        var race = NewRaceManager();
        var atlasObject = Inactive("SkinAtlasRenderer");
        atlasObject.AddComponent<Camera>();
        var atlas = atlasObject.AddComponent<SkinAtlasRenderer>();
        atlas.combinedMaterial = new Material(Shader.Find("Unlit/Texture"));
        atlas.combinedMaterialInGame = new Material(Shader.Find("Unlit/Texture"));
        atlas.ghostMaterial = new Material(Shader.Find("Ghost"));
        atlasObject.SetActive(true);
        var red = NewRaceCar(race, "red");
        var blue = NewRaceCar(race, "blue");

        race.GenerateCarTextureAtlas(); // GameManager.Update

        var texture = (RenderTexture)atlas.combinedMaterialInGame.mainTexture;
        Assert.Equal((256, 256), (texture.width, texture.height)); // 2 skins in a race: a 2 x 2 grid of 128 px
        // Each body's UVs are squeezed into its own cell: red into the lower left quarter and blue
        // into the lower right, in race.Cars order.
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(0.5f, 0.5f) }, BodyMesh(red).uv);
        Assert.Equal(new[] { new Vector2(0.5f, 0), new Vector2(1, 0.5f) }, BodyMesh(blue).uv);
        // uv2 keeps the body's own 0..1 UVs.
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(1, 1) }, BodyMesh(blue).uv2);
        Assert.Same(atlas.combinedMaterialInGame, blue.carRenderers[0].sharedMaterial);
        var skins = Enumerable.Range(0, atlas.transform.childCount).Select(i => atlas.transform.GetChild(i)).ToArray();
        // There is one skin quad per car at z 5, centred on its cell at -0.25 and 0.25.
        Assert.Equal(new[] { new Vector3(-0.25f, -0.25f, 5), new Vector3(0.25f, -0.25f, 5) }, skins.Select(t => t.localPosition));
        Assert.All(skins, t => Assert.False(t.gameObject.activeSelf));
    }

    [Fact]
    public void MeshRenderOptimizerPacksTheRaceCarsTexturesAtTheChosenQuality()
    {
        TestWorld.Reset("track3");
        var race = NewRaceManager();
        SettingsManager.Instance.Find("textureQuality").SetValue("Low");
        var optimizerObject = Inactive("MeshRenderOptimizer");
        optimizerObject.AddComponent<Camera>();
        var optimizer = optimizerObject.AddComponent<MeshRenderOptimizer>();
        optimizer.quad = new GameObject("Quad");
        optimizer.quad.AddComponent<MeshRenderer>();
        optimizer.combinedMaterial = new Material(Shader.Find("Combined"));
        optimizer.unlitMaterial = new Material(Shader.Find("Unlit/Texture"));
        optimizerObject.SetActive(true);
        var red = NewRaceCar(race, "red");
        var blue = NewRaceCar(race, "blue");
        foreach (var car in race.Cars) optimizer.AddTexture(car.textureName);

        optimizer.Pack();
        EngineLoop.Frame();

        var texture = (RenderTexture)blue.carRenderers[0].sharedMaterial.mainTexture;
        Assert.Equal((128, 128), (texture.width, texture.height)); // Low: a quarter of 512
        // Both cars share one packed material.
        Assert.Same(red.carRenderers[0].sharedMaterial, blue.carRenderers[0].sharedMaterial);
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(0.5f, 0.5f) }, BodyMesh(red).uv);
        Assert.Equal(new[] { new Vector2(0.5f, 0), new Vector2(1, 0.5f) }, BodyMesh(blue).uv);
        Assert.False(optimizer.quad.activeSelf);
        Assert.Equal(0, optimizer.transform.childCount); // the per-texture quads are gone
    }

    [Fact]
    public void MultiplayerSimulatorReplaysTheLocalCarIntoAMultiplayerCarWithLag()
    {
        TestWorld.Reset("track3");
        NewRaceManager();
        var local = NewCar("LocalCar");
        local.gameObject.SetActive(true);
        var remote = NewCar("RemoteCar");
        var multiplayerCar = remote.gameObject.AddComponent<MultiplayerCar>();
        multiplayerCar.testMode = true;
        remote.gameObject.SetActive(true);
        var tool = Inactive("MultiplayerSimulator");
        var simulator = tool.AddComponent<MultiplayerSimulator>();
        simulator.targetCar = local.transform;
        simulator.multiplayerCar = multiplayerCar;
        var view = tool.AddComponent<MultiplayerVisualization>();
        view.mpCar = multiplayerCar;
        view.latestMessagePos = new GameObject("Latest").transform;
        view.extrapolatedPos = new GameObject("Extrapolated").transform;
        tool.SetActive(true);

        for (int i = 0; i < 60; i++)
        {
            // The physics engine's part: the local car drives along x at 10 m/s, turning at 30 deg/s.
            local.carRigidBody.position = new Vector3(10 * Time.time, 0, 0);
            local.carRigidBody.velocity = new Vector3(10, 0, 0);
            local.carRigidBody.angularVelocity = new Vector3(0, 30, 0);
            EngineLoop.Frame();
        }

        SyncData latest = multiplayerCar.GetLatestMessage();
        Assert.InRange(Time.fixedTime - latest.timeStamp, 0.1, 0.2); // 0.1 s of lag, sent 10 times a second
        // The position is set once per frame, so the x sent is at most 0.2 m (0.02 s at 10 m/s)
        // behind the car's x at the time stamp.
        Assert.InRange(latest.position.x, 10 * (float)latest.timeStamp - 0.2f, 10 * (float)latest.timeStamp);
        Assert.Equal(latest.position, view.latestMessagePos.position);
        Assert.Equal(latest.positionTo, view.extrapolatedPos.position);
        // Half of 0.1 s at 30 deg/s is 1.5 deg, the lower bound; the upper bound allows 0.08 s of
        // turning.
        Assert.InRange(view.extrapolatedPos.rotation.eulerAngles.y, 1.5f, 2.4f); // turned on by half the lag times 30
    }

    [Fact]
    public void CustomConsoleShowsOnATestDeviceAndF2HidesItF1ShowsIt()
    {
        TestWorld.Reset();
        // On a TEST_DEVICE the console shows without any key being pressed.
        var singleton = NewSingleton(Backend.DeviceType.TEST_DEVICE);
        singleton.AddComponent<CarManager>().Cars.Add(NewStoredCar("red", null));
        singleton.AddComponent<CheetahImplementation>();
        singleton.AddComponent<CustomRaceHelper>();
        var console = singleton.AddComponent<CustomConsole>();
        console.canvas = Inactive("ConsoleCanvas", singleton.transform);
        console.text = new GameObject("Text").AddComponent<Text>();
        console.text.transform.SetParent(console.canvas.transform, false);
        singleton.SetActive(true);

        CustomConsole.Log("joined the test");
        EngineLoop.Frame();
        Assert.True(console.canvas.activeSelf);
        // The text ends in a newline, so the last split entry is empty and the logged line is the
        // one before it.
        string[] lines = console.text.text.Split('\n');
        Assert.Equal("Version: " + Application.version, lines[0]);
        Assert.Contains("InRoom: False", lines);
        Assert.Contains("Connection type: UDP", lines);
        Assert.Contains("Time: Not in race", lines);
        // Each log line ends with a tab followed by the message.
        Assert.EndsWith("\tjoined the test", lines[lines.Length - 2]);

        Input.SetKey(KeyCode.F2, true);
        EngineLoop.Frame();
        Assert.False(console.canvas.activeSelf);
        Input.SetKey(KeyCode.F1, true);
        EngineLoop.Frame();
        Assert.True(console.canvas.activeSelf);
    }

    // A GameObject made inactive, so the inspector fields can be set before Awake (SetActive(true) wakes it).
    static GameObject Inactive(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        // worldPositionStays false keeps the child's local pose as built.
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    // The Singleton object's stores and services (personal and shared CloudPlayerPrefs, Backend with this device type,
    // VallaNex analytics, the settings), made inactive: the caller adds what its scene adds and wakes it.
    static GameObject NewSingleton(Backend.DeviceType deviceType)
    {
        var singleton = Inactive("Singleton");
        singleton.AddComponent<CloudPlayerPrefs>();
        // A second CloudPlayerPrefs is flagged as the shared store through its private is_shared
        // field, while the first stays the personal one.
        InitScene.SetField(singleton.AddComponent<CloudPlayerPrefs>(), "is_shared", true);
        var backend = singleton.AddComponent<Backend>();
        backend.ServerUrl = "http://127.0.0.1:9";
        backend.deviceType = deviceType;
        singleton.AddComponent<VallaNex.Analytics>();
        // Only the two settings the tests read are defined here; textureQuality allows Low, Medium
        // and High.
        singleton.AddComponent<SettingsManager>().settings = new List<SettingsManager.Setting> {
            new SettingsManager.Setting { name = "resolution", defaultValue = "Native" },
            new SettingsManager.Setting { name = "textureQuality", defaultValue = "High", values = { "Low", "Medium", "High" } } };
        return singleton;
    }

    static VallaNex.Analytics NewAnalytics(Backend.DeviceType deviceType)
    {
        var singleton = NewSingleton(deviceType);
        singleton.SetActive(true);
        return singleton.GetComponent<VallaNex.Analytics>();
    }

    // The race's GameManager with what its Awake calls on (music, the scene fade) and the Singleton. It is left
    // disabled: its Start would spawn the race's cars through CarManager; the tests add cars as SpawnCar leaves them.
    static GameManager NewRaceManager()
    {
        var singleton = NewSingleton(Backend.DeviceType.editor);
        singleton.AddComponent<MusicManager>();
        singleton.AddComponent<VallaNex.ActionHandler>();
        singleton.AddComponent<Camera>();
        var fade = new GameObject("Fade");
        fade.transform.SetParent(singleton.transform, false);
        fade.AddComponent<Canvas>();
        singleton.AddComponent<SceneTransitionController>().sceneTransition = fade.AddComponent<CanvasGroup>();
        singleton.SetActive(true);

        var manager = Inactive("GameManager").AddComponent<GameManager>();
        // It is disabled before the object wakes. Awake still runs on SetActive(true) but Start
        // does not, so no cars are spawned.
        manager.enabled = false;
        manager.gameObject.SetActive(true);
        return manager;
    }

    // A race car as CarManager.SpawnCar leaves it: a body mesh (UVs 0..1), the car's StoredCar (prefab data, never
    // awoken) with its skin prefab and this skin, the skin's name and the body renderers.
    static ArcadeCarController NewRaceCar(GameManager race, string skinId)
    {
        var car = NewCar("Car " + skinId);
        var body = new GameObject("Body");
        body.transform.SetParent(car.transform, false);
        // The two UV points are the corners 0,0 and 1,1, so the packed rectangle shows directly in
        // the asserted UVs.
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { uv = new[] { new Vector2(0, 0), new Vector2(1, 1) } };
        body.AddComponent<MeshRenderer>();
        car.storedCar = NewStoredCar(skinId, body.transform);
        car.textureName = skinId;
        car.gameObject.SetActive(true);
        car.carRenderers = body.GetComponentsInChildren<MeshRenderer>();
        race.Cars.Add(car);
        return car;
    }

    // The "2.Datsun" car prefab's data (never awoken) with its skin prefab, one skin and the body mesh.
    static StoredCar NewStoredCar(string skinId, Transform carMesh)
    {
        var storedCar = Inactive("2.Datsun").AddComponent<StoredCar>();
        storedCar.prefabName = "2.Datsun";
        storedCar.CarMesh = carMesh;
        storedCar.carSkin = Inactive("Skin");
        storedCar.carSkin.AddComponent<CarBaseSkin>();
        var skin = ScriptableObject.CreateInstance<CarSkinDef>();
        skin.uniqueID = skinId;
        storedCar.Skins.Add(skin);
        return storedCar;
    }

    // A car object whose driving script does not run (made inactive: the caller wakes it).
    static ArcadeCarController NewCar(string name)
    {
        var car = Inactive(name).AddComponent<ArcadeCarController>();
        car.gameObject.AddComponent<Rigidbody>();
        car.enabled = false;
        return car;
    }

    /// <summary>
    /// This is read after packing, so it shows whatever mesh the body's filter then holds.
    /// </summary>
    static Mesh BodyMesh(ArcadeCarController car) { return car.carRenderers[0].GetComponent<MeshFilter>().sharedMesh; }
}
