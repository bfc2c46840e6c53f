using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What a track scene holds for a race, made as the engine loads the track by name:
/// the race managers (GameManager, Race, RankSystem, ResultsHelper), the track (its spline, spawn grid, checkpoints,
/// surfaces and the ground baked for the tires' raycasts), the race camera with its intro path,
/// the race UI (HUD, intro, tutorial, results with their Continue button, pause menu) and the skin atlas. The car prefabs (CarManager.BaseCar
/// and the parts of each Resources "Cars/name" prefab) are made on first use; the cars themselves are spawned by
/// GameManager. The track is a loop of 64 spline points, radius 100, with checkpoints at points 0 (the finish
/// line), 16, 32 and 48.
/// </summary>
public static class RaceScene
{
    public static void Build()
    {
        CarPrefabs();

        // The track: SceneReferences wakes first, the checkpoints under it read its spline.
        var track = new GameObject("Track");
        track.SetActive(false);
        var refs = track.AddComponent<SceneReferences>();
        refs.DefaultSpline = Loop(Child(track, "DefaultSpline"), 100f);
        refs.Splines = Child(track, "AISplines").transform;
        Loop(Child(refs.Splines.gameObject, "RacingLine"), 98f);
        refs.SpawnPoints = Child(track, "SpawnPoints").transform;
        for (int i = 0; i < 8; i++)
        {
            var spawn = Child(refs.SpawnPoints.gameObject, "Spawn" + i).transform;
            spawn.position = new Vector3(100f + (i % 2 == 0 ? -4f : 4f), 0f, -10f - 8f * (i / 2));
        }
        refs.CheckpointsRoot = Child(track, "Checkpoints").transform;
        for (int i = 0; i < 4; i++)
        {
            var checkpoint = Child(refs.CheckpointsRoot.gameObject, "Checkpoint" + i);
            checkpoint.transform.position = refs.DefaultSpline.RealPoints[i * 16];
            var trigger = checkpoint.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(30f, 10f, 2f);
            checkpoint.AddComponent<Checkpoint>();
        }
        refs.CarShadowLight = Child(track, "ShadowLight").transform;
        refs.NetworkZone = Child(track, "NetworkZone").transform;
        refs.NetworkZone.localScale = new Vector3(300f, 100f, 300f);
        refs.MeshTransform = track.transform;
        refs.ghostMaterial = new Material(Shader.Find("Ghost"));
        // The ground: one asphalt quad under the whole loop, baked for the tires' fast raycasts.
        var ground = track.AddComponent<MeshCollider>();
        ground.sharedMesh = new Mesh {
            vertices = new[] { new Vector3(-160f, 0f, -160f), new Vector3(-160f, 0f, 160f), new Vector3(160f, 0f, 160f), new Vector3(160f, 0f, -160f) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
        };
        var surfaces = track.AddComponent<TrackProperties>();
        surfaces.triangles.AddRange(new[] { 0, 1 });
        surfaces.trackType.AddRange(new[] { (int)TrackType.ASPHALT, (int)TrackType.ASPHALT });
        surfaces.trackDataContainer = ScriptableObject.CreateInstance<TrackDataContainer>();
        surfaces.trackDataContainer.trackData = new TrackData[8];
        for (int i = 0; i < 8; i++)
        {
            var data = (TrackData)RuntimeHelpers.GetUninitializedObject(typeof(TrackData));
            data.type = (TrackType)i;
            data.friction = data.acceleration = data.speed = i == (int)TrackType.NORMAL ? 0.6f : 1f;
            surfaces.trackDataContainer.trackData[i] = data;
        }
        surfaces.defaultTrackType = TrackType.Track;
        var precalc = track.AddComponent<RaycastPrecalc.RaycastPrecalculate>();
        precalc.triangleData = new RaycastPrecalc.Triangle[0];
        track.SetActive(true);
        precalc.Precalculate();

        // The race managers; Race wakes before the intro that reads it.
        var race = new GameObject("Race");
        race.SetActive(false);
        race.AddComponent<Race>();
        race.AddComponent<RankSystem>();
        race.AddComponent<ResultsHelper>();
        var particles = race.AddComponent<ParticleManager>();
        particles.smokeParticles = Child(race, "Smoke").AddComponent<ParticleSystem>();
        particles.turboParticles = Child(race, "Turbo").AddComponent<ParticleSystem>();
        particles.collisionParticles = Child(race, "Hits").AddComponent<ParticleSystem>();
        race.SetActive(true);

        // The game manager before the camera, which reads it as it wakes in an online race; its Start spawns the cars
        // into all of this scene.
        new GameObject("GameManager").AddComponent<GameManager>();

        // The race camera, its intro flight and the skin atlas camera.
        var camera = new GameObject("RaceCamera");
        camera.SetActive(false);
        camera.AddComponent<Camera>();
        Child(camera, "Interpolate").AddComponent<InterpolateController>();
        camera.AddComponent<CameraController>();
        camera.AddComponent<CameraPathController>().path = Loop(Child(camera, "IntroPath"), 150f);
        camera.SetActive(true);
        var atlas = new GameObject("SkinAtlas");
        atlas.SetActive(false);
        atlas.AddComponent<Camera>();
        var atlasRenderer = atlas.AddComponent<SkinAtlasRenderer>();
        atlasRenderer.combinedMaterial = new Material(Shader.Find("Unlit/Texture"));
        atlasRenderer.combinedMaterialInGame = new Material(Shader.Find("Unlit/Texture"));
        atlasRenderer.ghostMaterial = new Material(Shader.Find("Ghost"));
        atlas.SetActive(true);

        // The race UI: the HUD and touch buttons, the results board, the intro with its tutorial overlay and
        // trophies, and the pause menu (hidden) whose buttons the scene wires.
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.SetActive(false);
        canvas.AddComponent<Canvas>();
        var ui = UIPart<UI>(canvas, u => u.resultsScreen = UIPart<ResultsScreen>(canvas, r => {
            r.gameObject.AddComponent<VallaNex.ActionHandler>();
            r.ResultsItemPrefab = ResultsItem();
            r.ResultsItemTimePrefab = ResultsItem();
        }));
        UIPart<RaceIntro>(canvas, intro => {
            intro.gameObject.AddComponent<VallaNex.ActionHandler>();
            intro.levelName = Child(intro.gameObject, "LevelName", typeof(TMPro.TextMeshProUGUI));
            intro.countDown = Child(intro.gameObject, "CountDown", typeof(TMPro.TextMeshProUGUI));
            intro.trophyRenderImage = Child(intro.gameObject, "Trophy", typeof(CanvasGroup));
            intro.cameraController = CameraController.Instance;
            intro.tutorialController = UIPart<TutorialController>(canvas, t => t.gameObject.AddComponent<CanvasGroup>());
            intro.placementController = UIPart<PlacementController>(canvas, p => {
                p.trophyBG = Child(p.gameObject, "TrophyBG", typeof(CanvasGroup)).transform;
                for (int i = 1; i <= 4; i++) p.trophies.Add(Child(p.gameObject, "Trophy" + i).transform);
            });
        });
        ui.resultsScreen.ContinueButton.onClick.AddListener(ui.OnContinueButton);
        ui.resultsScreen.gameObject.SetActive(false);  // shown when the results are in
        var pause = UIPart<PauseMenu>(canvas);
        pause.gameObject.SetActive(false);
        ui.pauseButton.AddComponent<Button>().onClick.AddListener(pause.Show);
        Child(pause.gameObject, "Resume", typeof(Button)).GetComponent<Button>().onClick.AddListener(pause.Hide);
        var restart = Child(pause.gameObject, "Restart", typeof(Button)).GetComponent<Button>().onClick;
        restart.AddListener(pause.Restart);
        restart.AddListener(() => Race.Instance.ResetGame());
        restart.AddListener(pause.Hide);
        var exit = Child(pause.gameObject, "Exit", typeof(Button)).GetComponent<Button>().onClick;
        exit.AddListener(pause.Exit);
        exit.AddListener(ui.OnContinueButton);
        canvas.SetActive(true);
        new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
    }

    /// <summary>The engine's part when a car drives through a checkpoint: its trigger message to the car's LapCheck.</summary>
    public static void Pass(ArcadeCarController car, int checkpoint)
    {
        car.lapCheck.OnTriggerEnter(SceneReferences.Instance.Checkpoints[checkpoint].GetComponent<Collider>());
    }

    /// <summary>One lap: every checkpoint in order, the finish line last.</summary>
    public static void Lap(ArcadeCarController car)
    {
        for (int i = 1; i <= SceneReferences.Instance.Checkpoints.Count; i++)
            Pass(car, i % SceneReferences.Instance.Checkpoints.Count);
    }

    static Transform prefabs;

    /// <summary>
    /// The car prefabs, made once per world: the base car that CarManager spawns every car from, and the parts of
    /// each car's own prefab (its model, four tires, exhaust points) that SpawnCar moves onto it. Prefabs sit under an
    /// inactive holder outside any scene, so they never run while their copies (made active) do.
    /// </summary>
    static void CarPrefabs()
    {
        if (CarManager.Instance.BaseCar != null)
            return;
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        prefabs = holder.transform;

        var linear = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        var car = Child(holder, "BaseCar");
        car.AddComponent<Rigidbody>();
        car.AddComponent<BoxCollider>().size = new Vector3(2f, 1.5f, 4f);
        var controller = car.AddComponent<ArcadeCarController>();
        controller.rubberbandCurve = linear;
        controller.interpolateRoot = Child(car, "Interpolate").transform;
        var interpolate = controller.interpolateRoot.gameObject.AddComponent<InterpolateController>();
        interpolate.target = car.transform;
        interpolate.rigidbody = true;
        car.AddComponent<CarProperties>();
        car.AddComponent<CarInputController>().AISteeringCurve = linear;
        var ai = car.AddComponent<CarAIController>();
        ai.steeringCurve = linear;
        ai.difficultySettings = new AIDef();
        car.AddComponent<GhostRecorder>();
        car.AddComponent<LapCheck>();
        var name = Child(car, "Name").AddComponent<PlayerNameController>();
        name.root = name.transform;
        name.playerName = name.gameObject.AddComponent<TextMesh>();
        car.AddComponent<MultiplayerCar>().playerName = name;
        var sounds = car.AddComponent<CarSoundsShared>();
        foreach (var list in new[] { sounds.boost, sounds.carHit, sounds.worldHit, sounds.landingHit })
            list.Add(AudioClip.Create("hit", 1, 1, 44100, false));
        var carSounds = Child(car, "Sounds").AddComponent<CarSoundController>();
        carSounds.driftSource = carSounds.gameObject.AddComponent<AudioSource>();
        carSounds.effectSource = carSounds.gameObject.AddComponent<AudioSource>();
        carSounds.offroadSource = carSounds.gameObject.AddComponent<AudioSource>();
        var effects = car.AddComponent<CarEffectsController>();
        var shadow = Child(car, "Shadow").AddComponent<CarShadow>();
        shadow.car = car.transform;
        shadow.arcadeCar = controller;
        shadow.projector = Child(shadow.gameObject, "Projector").transform;
        shadow.shadowRenderer = shadow.gameObject.AddComponent<MeshRenderer>();
        shadow.shadowRenderer.sharedMaterial = new Material(Shader.Find("Shadow"));
        shadow.gameObject.AddComponent<FastShadowReceiver.MeshShadowReceiver>();
        effects.shadow = shadow;
        var tireMark = Child(holder, "TireMark");
        tireMark.AddComponent<MeshFilter>();
        tireMark.AddComponent<DynamicMesh>();
        foreach (string side in new[] { "Left", "Right" })
        {
            var marks = Child(car, "TireMark" + side).AddComponent<TireMarkGenerator>();
            marks.car = controller;
            marks.tiremarkPrefab = tireMark;
            if (side == "Left") effects.tireMarkLeft = marks.gameObject; else effects.tireMarkRight = marks.gameObject;
        }
        CarManager.Instance.BaseCar = car;

        var shadowSprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        var paint = new Material(Shader.Find("Standard"));
        foreach (StoredCar stored in CarManager.Instance.Cars)
        {
            var prefab = stored.gameObject;
            prefab.transform.SetParent(holder.transform, false);
            prefab.SetActive(true);
            stored.Mass = 10f;
            stored.shadowSprite = shadowSprite;
            // The body sits in the car's model, which SpawnCar takes as the body's parent.
            if (stored.CarMesh == null)
                stored.CarMesh = Child(prefab, "Body").transform;
            if (stored.CarMesh.parent == prefab.transform)
                stored.CarMesh.SetParent(Child(prefab, "Model").transform, false);
            var model = Child(stored.CarMesh.gameObject, "Mesh", typeof(MeshRenderer), typeof(CarVisibilityHelper));
            model.AddComponent<MeshFilter>().mesh = new Mesh();
            model.GetComponent<MeshRenderer>().sharedMaterial = paint;
            for (int i = 0; i < 4; i++)
            {
                var tire = Child(prefab, "Tire" + i).AddComponent<TireController>();
                tire.transform.localPosition = new Vector3(i % 2 == 0 ? -1f : 1f, -0.5f, i < 2 ? -1.5f : 1.5f);
                tire.tiltDir = i % 2 == 0 ? -1f : 1f;
                tire.tireModel = Child(tire.gameObject, "Wheel", typeof(MeshRenderer)).transform;
                tire.tireModel.GetComponent<MeshRenderer>().sharedMaterial = paint;
            }
            stored.fireLeft = Child(prefab, "FireLeft").transform;
            stored.fireRight = Child(prefab, "FireRight").transform;
        }
    }

    /// <summary>A results row: placement, name, rank and time fields, as the row prefab holds them.</summary>
    static GameObject ResultsItem()
    {
        var row = new GameObject("ResultsItem", typeof(RectTransform));
        row.transform.SetParent(prefabs, false);
        Prefab.Wire(row.AddComponent<ResultsItem>());
        return row;
    }

    /// <summary>A UI component on its own object under parent, inspector values set before its references are wired.</summary>
    static T UIPart<T>(GameObject parent, System.Action<T> inspector = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        T component = go.AddComponent<T>();
        if (inspector != null) inspector(component);
        return Prefab.Wire(component);
    }

    static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent.transform is RectTransform && go.GetComponent<RectTransform>() == null) go.AddComponent<RectTransform>();
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>A closed spline: 64 points on a circle of the radius around the origin, counter-clockwise.</summary>
    static Spline Loop(GameObject go, float radius)
    {
        var spline = go.AddComponent<Spline>();
        spline.PointInterval = 2f * Mathf.PI * radius / 64f;
        spline.closedSpline = true;
        for (int i = 0; i < 64; i++)
        {
            float a = i * 2f * Mathf.PI / 64f;
            spline.RealPoints.Add(new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            spline.Directions.Add(new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)));
        }
        return spline;
    }
}
