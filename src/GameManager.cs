/*
 * Carries race settings across scene loads and builds the race scene from them. Static starter
 * methods such as TimeTrial, SingleRace, GrandPrix or Multiplayer fill the static GlobalSettings,
 * then load a scene. In that scene, Awake takes those settings as the instance's Settings and
 * hooks into Race events. Start then spawns any ghosts and calls InitCars, which fills GameRoom
 * with the player and bots and spawns one car per player. While the race runs, FixedUpdate keeps
 * Cars sorted so GetPosition can read placements from list order, and Update repacks the skin
 * atlas whenever the car count changes.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using SimpleJson;

public class GameManager : MonoBehaviour {
    /// <summary>
    /// Raised by SpawnCar for every car created through it; ghosts are spawned straight through
    /// CarManager and never raise it.
    /// </summary>
    public static event Action<ArcadeCarController> OnCarInstantiated;
    public static GameManager Instance { get; private set; }

    [Serializable]
    public class GameManagerSettings {
        [HideInInspector]
        public string CarName;
        [Range(1, 99)]
        public int LapCount = 3;
        [HideInInspector]
        public List<AIDef> BotCars;
        [NonSerialized]
        public CarProperties.Values CarUpgrades;
        [NonSerialized]
        public Highscore Ghost;
        [NonSerialized]
        public Highscore[] Ghosts;
        [NonSerialized]
        public RaceType raceType;

        public bool GhostViewMode;
        public bool ShowGhost;

        /// <summary>
        /// Only racing league and custom races count as online; every other race type runs in an
        /// offline room built by InitCars.
        /// </summary>
        public bool IsMultiplayer {
            get {
                return raceType == RaceType.RACINGLEAGUE || raceType == RaceType.CUSTOMRACE;
            }
        }

        /// <summary>
        /// A null BotCars is treated as zero bots, so starters that clear BotCars produce a race
        /// with no bots.
        /// </summary>
        public int GetBotCount() {
            if (BotCars == null) {
                return 0;
            }
            return BotCars.Count;
        }

        /// <summary>
        /// Builds one AIDef per car returned by SimilarCars. Each bot draws a skin index from its
        /// car's pool without replacement, so bots on the same car get different skins until the
        /// pool runs out; after that a skin is picked at random from all skins and may repeat.
        /// Example: a car with skins 0–3 whose pool is {0,2,3} gives three bots three different
        /// skins, and a fourth bot gets Random.Range(0, 4), any of 0–3. Every bot gets the same
        /// difficulty.
        /// </summary>
        public void CreateBots(int count, string car, float difficulty) {
            List<StoredCar> similarCars = CarManager.Instance.SimilarCars(car, count, difficulty);
            Dictionary<StoredCar, List<int>> dict = GetSkinDictionary(similarCars);

            BotCars = new List<AIDef>();
            for (int i = 0; i < similarCars.Count; i++) {
                int skinId = 0;

                // The dictionary is keyed by StoredCar, so a car listed several times shares one
                // pool and each later copy sees fewer skins left.
                if (dict[similarCars[i]].Count > 0) {
                    int tempRand = UnityEngine.Random.Range(0, dict[similarCars[i]].Count);
                    skinId = dict[similarCars[i]][tempRand];
                    dict[similarCars[i]].RemoveAt(tempRand);
                }
                else {
                    skinId = UnityEngine.Random.Range(0, similarCars[i].Skins.Count);
                }

                AIDef b = new AIDef();
                b.car = similarCars[i].prefabName;
                b.skin = similarCars[i].Skins[skinId].uniqueID;
                b.difficulty = difficulty;
                BotCars.Add(b);
            }
        }


        /// <summary>
        /// Maps each car to the skin indices bots may use. On the player's selected car, the
        /// player's selected skin is left out, so a bot only copies the player's look once the pool
        /// is empty.
        /// </summary>
        private Dictionary<StoredCar, List<int>> GetSkinDictionary(List<StoredCar> cars) {
            StoredCar selectedCar = CarManager.Instance.GetSelectedCar();
            Dictionary<StoredCar, List<int>> dict = new Dictionary<StoredCar, List<int>>();
            foreach (StoredCar c in cars) {
                dict[c] = new List<int>();
                for (int i = 0; i < c.Skins.Count; i++) {
                    if (selectedCar == c && selectedCar.GetSelectedSkinIndex() == i) {
                        continue;
                    }
                    dict[c].Add(i);
                }
            }
            return dict;
        }
    }

    /// <summary>
    /// Static, so it outlives scene loads. This is how the starters below pass settings into the
    /// next scene's GameManager.
    /// </summary>
    private static GameManagerSettings _GlobalSettings;

    private float gameTimer;

    /// <summary>
    /// Set only by GrandPrix and cleared in OnDestroy; HandleBonusChest and FinishBots read it to
    /// tell career cup races from other races.
    /// </summary>
    public static TrackDef currentCupTrack { get; private set; }

    public GameManagerSettings Settings = new GameManagerSettings();
    public TrackType OffroadTrackType = TrackType.GRAVEL;
    /// <summary>
    /// Created lazily on first read so the starters can write to it before any GameManager exists.
    /// </summary>
    public static GameManagerSettings GlobalSettings {
        get {
            if (_GlobalSettings == null) {
                _GlobalSettings = new GameManagerSettings();
            }
            return _GlobalSettings;
        }
        private set {
            _GlobalSettings = value;
        }
    }

    public ArcadeCarController PlayerCar { get; private set; }
    public List<ArcadeCarController> Cars { get; private set; }

    public enum RaceType {
        TESTING,
        SINGLERACE,
        TIMETRIAL,
        DAILYCHALLENGE,
        CUSTOMRACE,
        RACINGLEAGUE,
        CUP_TRACK,
        TUTORIAL,
        VIEW_GHOST
    }

    //This function sets all game manager values to load Ghost viewer.
    public static void Ghost(Highscore ghost, bool viewMode = true) {
        // Every starter sets the same group of fields, so nothing from an earlier race remains.
        // Changing one starter's set without the others would let stale values reach Start and
        // InitCars.
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = viewMode ? RaceType.VIEW_GHOST : RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = ghost;
        GlobalSettings.GhostViewMode = viewMode;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    //This function sets all game manager values to debug multiple ghosts on the level
    public static void TestGhosts(Highscore[] ghosts, string trackName) {
        // The first ghost is also set as Ghost, which makes Start spawn it and then spawn the rest
        // of the array next to it.
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = RaceType.TESTING;
        GlobalSettings.CarName = string.Empty;
        GlobalSettings.Ghost = ghosts[0];
        GlobalSettings.Ghosts = ghosts;
        GlobalSettings.GhostViewMode = true;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(trackName);
    }

    //This function sets all game manager values to start a time trial!
    public static void TimeTrial() {
        GlobalSettings.LapCount = 3;
        GlobalSettings.raceType = RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null; //load latest score from storage
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    public static void FakeTimeTrial() {
        GlobalSettings.LapCount = 2;
        GlobalSettings.raceType = RaceType.TIMETRIAL;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null; //load latest score from storage
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = true;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    //This function sets all game manager values to start a single race challenge.
    public static void SingleRace() {
        // Lap count, bot count and difficulty come from stored settings; the bots are built here,
        // before the scene loads.
        GlobalSettings.LapCount = SettingsManager.GetInt("singleRaceLapCount");
        GlobalSettings.raceType = RaceType.SINGLERACE;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.CreateBots(SettingsManager.GetInt("singleRaceBotCount"), GlobalSettings.CarName, SettingsManager.GetFloat("singleRaceDifficulty"));
        SceneManager.LoadScene(LevelManager.Instance.GetSelectedLevel().SceneName);
    }

    /// <summary>
    /// A null track is logged and ignored, and no scene is loaded. Otherwise the track's opponents
    /// become the bots, and any crown ghost texts are parsed and shown together.
    /// </summary>
    public static void GrandPrix(TrackDef track) {
        if (track == null) {
            Debug.LogError("try to start career track, track null!");
            return;
        }
        currentCupTrack = track;
        GlobalSettings.LapCount = track.lapCount;
        GlobalSettings.raceType = RaceType.CUP_TRACK;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = track.opponents;
        if (currentCupTrack.crownGhosts.Count > 0) {

            List<Highscore> hs = new List<Highscore>();

            for (int i = 0; i < currentCupTrack.crownGhosts.Count; i++) {
                hs.Add(GhostViewer.GetGhostFromText(currentCupTrack.crownGhosts[i]));
            }

            // The comparator returns 1 when a.time is smaller, so larger times sort first.
            // Example: times 40, 35 and 42 end up as 42, 40, 35, and Ghost is set to the 42 entry.
            hs.Sort(new FuncComparer<Highscore>((a, b) => {
                if (a.time < b.time) {
                    return 1;
                } else if (a.time > b.time) {
                    return -1;
                } else {
                    return 0;
                }
            }));

            Highscore[] ghosts = hs.ToArray();

            GlobalSettings.Ghost = ghosts[0];
            GlobalSettings.Ghosts = ghosts;

            GlobalSettings.ShowGhost = true;
        }
        SceneManager.LoadScene(track.trackName);
    }

    /// <summary>
    /// Always uses the starting car, a single lap, no bots and no ghost, whatever the player has
    /// selected.
    /// </summary>
    public static void Tutorial(string sceneName) {
        GlobalSettings.LapCount = 1;
        GlobalSettings.raceType = RaceType.TUTORIAL;
        GlobalSettings.CarName = CarManager.startingCar;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = null;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>
    /// The only starter that sets CarUpgrades. InitCars gives these to the player in place of the
    /// stored upgrades for the car.
    /// </summary>
    public static void DailyChallenge() {
        GlobalSettings.LapCount = DailyChallengeHelper.Instance.Laps;
        GlobalSettings.raceType = RaceType.DAILYCHALLENGE;
        GlobalSettings.CarName = DailyChallengeHelper.Instance.CarName;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.CarUpgrades = DailyChallengeHelper.Instance.CarUpgrades;
        GlobalSettings.BotCars = null;
        SceneManager.LoadScene(DailyChallengeHelper.Instance.LevelName);
    }

    public static void Multiplayer(RaceType raceType, string track) {
        // Racing league races always have 3 laps. Other online races read "laps" from the room
        // metadata and get 0 if it is missing.
        GlobalSettings.LapCount = raceType == RaceType.RACINGLEAGUE ? 3 : GameRoom.CurrentRoom.Metadata.GetInt("laps", 0);
        GlobalSettings.raceType = raceType;
        GlobalSettings.Ghost = null;
        GlobalSettings.GhostViewMode = false;
        GlobalSettings.ShowGhost = false;
        GlobalSettings.BotCars = null;
        GlobalSettings.CarName = CarManager.Instance.GetSelectedCar().prefabName;
        GlobalSettings.CarUpgrades = null;
        // Only the master closes the room when the race scene loads.
        if (MyPlayer.Me.IsMaster) {
            GameRoom.CurrentRoom.IsOpen = false;
        }
        SceneManager.LoadScene(track);
    }

    /// <summary>
    /// Returns the first spawned ghost, or null if no ghost exists.
    /// </summary>
    public ArcadeCarController GetGhost() {
        if (ghostCars.Count > 0) {
            return ghostCars[0];
        }
        return null;
    }

    void OnPostScore(HighscoreHelper.PostScoreCacheItem postedScore) {

    }

    /// <summary>
    /// Only the first instance sets up. If a starter already filled _GlobalSettings, this instance
    /// uses that object. Otherwise, as when the scene is opened directly, the Inspector settings
    /// become the global ones. Both then refer to the same object, so later changes to one show in
    /// the other.
    /// </summary>
    void Awake() {
        if (Instance == null) {
            if (_GlobalSettings != null) {
                Settings = _GlobalSettings;
            }
            else {
                _GlobalSettings = Settings;
            }

            Instance = this;
            Cars = new List<ArcadeCarController>();

            Race.OnResetGame += OnResetGame;
            Race.OnRaceStart += OnRaceStart;
            Race.OnRaceEnd += OnRaceEnd;
            Race.OnPlayerFinished += OnPlayerFinished;
            HighscoreHelper.OnPostScoreSuccess += OnPostScore;

            MusicManager.Instance.PlayRandomRaceMusic();
            SceneTransitionController.Instance.SceneTransitionOut();
        }
    }

    private void OnPlayerFinished(ArcadeCarController car, float time) {

    }

    /// <summary>
    /// Resets the race timer that FixedUpdate advances while the race is in the STARTED state.
    /// </summary>
    private void OnRaceStart() {
        StartCars();
        gameTimer = 0f;
    }

    private void OnRaceEnd() {
    }

    /// <summary>
    /// Online, only the local PlayerCar is moved back to its start slot. Offline, every car is
    /// reshuffled onto the grid by ResetCars. Both paths first turn all cars on and stop them
    /// instantly.
    /// </summary>
    private void OnResetGame() {
        ActivateCars(true);
        StopCars(true);

        if (Settings.IsMultiplayer) {
            int pos = GetMultiplayerStartPosition(MyPlayer.Me);

            Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(pos);
            Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(pos);

            PlayerCar.Reset();
            PlayerCar.transform.position = spawnPos;
            PlayerCar.transform.rotation = spawnOrientation;
            PlayerCar.SetCarPositionRaycast(spawnPos);
            PlayerCar.carRigidBody.velocity = Vector3.zero;
        }
        else {
            ResetCars();
        }
    }

    /// <summary>
    /// Unhooks from static events so they don't reach a destroyed object. Clearing Ghosts and
    /// currentCupTrack keeps a later race from inheriting cup ghosts or career status, but Ghost
    /// itself is left set.
    /// </summary>
    void OnDestroy() {
        Race.OnResetGame -= OnResetGame;
        Race.OnRaceStart -= OnRaceStart;
        Race.OnRaceEnd -= OnRaceEnd;
        Race.OnPlayerFinished -= OnPlayerFinished;
        HighscoreHelper.OnPostScoreSuccess -= OnPostScore;
        GlobalSettings.Ghosts = null;
        currentCupTrack = null;
    }

    /// <summary>
    /// The Contains check keeps a car from being listed twice if CarManager returns one already in
    /// Cars.
    /// </summary>
    public ArcadeCarController SpawnCar(string carName, int skin, Vector3 pos, Quaternion rot, ArcadeCarController.CarType carType) {
        ArcadeCarController car = CarManager.Instance.SpawnCar(carName, skin, pos, rot, carType);

        if (!Cars.Contains(car)) {
            Cars.Add(car);
        }

        if (OnCarInstantiated != null) {
            OnCarInstantiated(car);
        }

        return car;
    }

    /// <summary>
    /// Null entries are skipped, which covers cars whose objects have been destroyed.
    /// </summary>
    public void StartCars() {
        foreach (ArcadeCarController c in Cars) {
            if (c == null) {
                continue;
            }

            c.StartCar();
        }
    }

    public void StopCars(bool instant = false) {

        foreach (ArcadeCarController c in Cars) {
            if (c == null) {
                continue;
            }
            c.StopCar(instant);
        }
    }

    public Highscore ghostData { get; private set; }

    /// <summary>
    /// Asks the backend for a ghost on the active scene and selected car. The callback runs later,
    /// so the ghost may appear after the race scene is already running. It does nothing on failure.
    /// </summary>
    public void GetNewGhost() {

        Debug.Log("get new ghost");

        Backend.Instance.GetGhostScore(SceneManager.GetActiveScene().name, CarManager.Instance.GetSelectedCar().prefabName, (Backend.JsonResponse json) => {
            if (json.success) {
                Highscore tmp = new Highscore((JsonObject)json.json["score"]);
                GlobalSettings.Ghost = tmp;
                // The backend score is copied into time, which the ghost's other code reads.
                tmp.time = tmp.score;
                SpawnGhost(tmp);
            }
        });
    }

    /// <summary>
    /// Runs after Awake, so Settings are already in place. A preset Ghost is spawned first and
    /// replaces any earlier one; the other entries of Ghosts, from index 1 on, are added next to
    /// it. Offline races with ShowGhost and no preset ghost fetch one from the backend.
    /// </summary>
    void Start() {

        if (GlobalSettings.Ghost != null) {
            SpawnGhost(GlobalSettings.Ghost);

            if (GlobalSettings.Ghosts != null) {

                for (int i = 1; i < GlobalSettings.Ghosts.Length; i++) {
                    SpawnGhost(GlobalSettings.Ghosts[i], false);
                }
            }
        } else if (!Settings.IsMultiplayer && Settings.ShowGhost) {
            GetNewGhost();
        }

        InitCars();
        Crasheye.AddExtraData("loadGame", "ok");

        HandleBonusChest();
    }

    /// <summary>
    /// A bonus chest is rolled unless this race is one of the first three tracks of the career cup.
    /// Those tracks are compared by reference with currentCupTrack, which is null outside
    /// GrandPrix.
    /// </summary>
    public void HandleBonusChest() {
        List<TrackDef> tracks = LevelManager.Instance.careerCup.tracks;
        bool isCareerTrack = false;
        for (int i = 0; i < 3; i++) {
            if (currentCupTrack == tracks[i]) {
                isCareerTrack = true;
            }
        }
        if (!isCareerTrack) {
            ChestHelper.RandomBonusChest();
        }
    }

    /// <summary>
    /// carCount holds the car count at the last atlas pack, firstRender makes sure the atlas is
    /// cleared only once, and ghostInit makes sure ghosts are added to it only once.
    /// </summary>
    int carCount = 0;
    bool firstRender = true;
    bool ghostInit = false;
    /// <summary>
    /// Called every frame from Update, but it only does work when Cars has changed size or ghosts
    /// are waiting to be added. Each car is keyed by its instance ID joined to its skin ID, so two
    /// cars with the same skin still get separate entries. Pack runs after each batch.
    /// </summary>
    public void GenerateCarTextureAtlas() {
        if (Cars.Count != carCount) {
            carCount = Cars.Count;
            if (firstRender) {
                firstRender = false;
                SkinAtlasRenderer.Instance.Clear();
            }
            for (int i = 0; i < Cars.Count; i++) {
                CarSkinDef skinDef = Cars[i].storedCar.GetSkin(Cars[i].textureName);
                string carId = skinDef.uniqueID;
                SkinAtlasRenderer.Instance.AddSkin(Cars[i].storedCar.carSkin, skinDef);
                SkinAtlasRenderer.Instance.AddCar(Cars[i].gameObject.GetInstanceID() + carId, carId, Cars[i].storedCar.CarMesh.gameObject);
            }

            SkinAtlasRenderer.Instance.Pack();
        }

        if (!ghostInit && ghostCars.Count > 0) {
            for (int i = 0; i < ghostCars.Count; i++) {
                CarSkinDef skinDef = ghostCars[i].storedCar.GetSkin(ghostCars[i].textureName);
                string carId = skinDef.uniqueID;

                SkinAtlasRenderer.Instance.AddSkin(ghostCars[i].storedCar.carSkin, skinDef);
                SkinAtlasRenderer.Instance.AddCar(ghostCars[i].gameObject.GetInstanceID() + carId, carId, ghostCars[i].storedCar.CarMesh.gameObject, !Settings.GhostViewMode);
            }

            ghostInit = true;
            SkinAtlasRenderer.Instance.Pack();
        }
    }

    /// <summary>
    /// Spawning happens in several steps: Start, InitCars and the backend ghost callback. Checking
    /// every frame picks up each of them.
    /// </summary>
    void Update() {
        GenerateCarTextureAtlas();
    }

    /// <summary>
    /// Ghosts are kept apart from Cars, so they never enter sorting, placement, StartCars or
    /// StopCars.
    /// </summary>
    public List<ArcadeCarController> ghostCars = new List<ArcadeCarController>();
    /// <summary>
    /// Spawns a replay car for a stored score. It returns early and spawns nothing if the ghost
    /// data or upgrades are missing from the metadata. Only calls with removeOld set replace the
    /// first ghost and update ghostData; extra ghosts pass false.
    /// </summary>
    void SpawnGhost(Highscore h, bool removeOld = true) {

        if (h.metadata == null) {
            Debug.LogError("spawn ghost, metadata is null");
            return;
        }

        if (h.metadata.ghost == null || h.metadata.upgrades == null) {
            Debug.LogError("metadata does not contain all ghost values");
            Debug.LogError(h.json.ToString());
            return;
        }

        if (ghostCars.Count > 0 && removeOld) {
            Destroy(ghostCars[0].gameObject);
        }

        if (removeOld) {
            ghostData = h;
        }

        // Every ghost starts at spawn slot 0, since it replays a recorded run from the start line.
        Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(0);
        Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(0);

        ArcadeCarController ghost = CarManager.Instance.SpawnCar(h.metadata.car, h.metadata.skin, spawnPos, spawnOrientation, ArcadeCarController.CarType.GHOST);
        ghost.SetCarPositionRaycast(spawnPos);

        MultiplayerCar mpc = ghost.GetComponent<MultiplayerCar>();
        mpc.playerName.UpdateInfo(h.player);

        // When several ghosts are shown, names are hidden, and the first three entries of Ghosts
        // get icons 1, 2 and 3, matched by reference against the array.
        if (GlobalSettings.Ghosts != null) {
            mpc.playerName.playerName.gameObject.SetActive(false);

            if (h == GlobalSettings.Ghosts[0]) {
                mpc.playerName.AddIcons(null, 1);
            } else if (h == GlobalSettings.Ghosts[1]) {
                mpc.playerName.AddIcons(null, 2);
            } else if (h == GlobalSettings.Ghosts[2]) {
                mpc.playerName.AddIcons(null, 3);
            }
        }
        mpc.playerName.SetActive(true);

        // Tires, collider and gravity are switched off so the replay runs without physics and
        // can't hit racing cars.
        for (int i = 0; i < ghost.tires.Count; i++) {
            ghost.tires[i].enabled = false;
        }

        ghost.GetComponentInChildren<Collider>().enabled = false;

        //disable physics for this car
        ghost.carRigidBody.useGravity = false;

        // In view mode the camera follows the ghost without interpolation and the UI switches to
        // ghost viewing. Otherwise the ghost's alpha is set to 0.
        if (Settings.GhostViewMode) {
            CameraController.Instance.SetTarget(ghost);
            CameraController.Instance.ghostFollow = true;
            CameraController.Instance.GetComponentInChildren<InterpolateController>().interpolate = false;
            ghost.GetComponent<GhostRecorder>().viewOnly = true;
            UI.Instance.GhostViewMode();
        }
        else {
            ghost.SetAlpha(0f);
        }

        // If the replay data fails to load, the ghost is deactivated but still added to ghostCars,
        // so GetGhost can return an inactive car.
        try {
            ghost.ghost.LoadData(h.metadata.ghost, h.metadata.fixedFrameTime);
            Debug.Log(string.Format("Loaded {0}'s ghost with time: {1}, diff: {2}", h.player, h.score, h.score - HighscoreHelper.GetBestTime(SceneManager.GetActiveScene().name)));
        } catch (Exception e) {
            ghost.gameObject.SetActive(false);
            Debug.LogError("Ghost load error: " + e.Message);
        }

        ghostCars.Add(ghost);
    }

    /// <summary>
    /// Shuffles Cars first, so each reset gives a random grid: car i goes to spawn slot i. Stopping
    /// instantly and zeroing velocity make sure no motion carries over.
    /// </summary>
    void ResetCars() {
        Cars.Shuffle();

        for (int i = 0; i < Cars.Count; i++) {
            Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(i);
            Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(i);

            Cars[i].StopCar(true);
            Cars[i].Reset();
            Cars[i].transform.position = spawnPos;
            Cars[i].transform.rotation = spawnOrientation;
            Cars[i].SetCarPositionRaycast(spawnPos);
            Cars[i].carRigidBody.velocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Fills the room's player list, then spawns a car for each player. Offline, a local room holds
    /// the player, with ID unchanged, and one bot per BotCars entry, with IDs 2, 3, and so on.
    /// Online, players without a car name are removed first. Ghost view mode stops before spawning,
    /// so only the ghost is on track.
    /// </summary>
    public void InitCars() {

        Debug.Log("InitCars");

        if (!Settings.IsMultiplayer) {
            Debug.Log("Creating offline room.");
            GameRoom.CurrentRoom = new GameRoom("offlineRoom");
            GameRoom.CurrentRoom.Players.Add(MyPlayer.Me);
            GameRoom.CurrentRoom.MasterClient = MyPlayer.Me;
            MyPlayer.Me.CarName = Settings.CarName;
            MyPlayer.Me.CarSkin = CarManager.Instance.FindCar(Settings.CarName).GetSelectedSkin().uniqueID;
            // Daily challenge upgrades take priority. Otherwise the player's stored upgrades for
            // the car are used.
            MyPlayer.Me.Upgrades = Settings.CarUpgrades != null ? Settings.CarUpgrades : CarManager.Instance.GetUpgrades(Settings.CarName);


            for (int i = 0; i < Settings.GetBotCount(); i++) {
                MyPlayer player = new MyPlayer(MyPlayer.Type.BOT);
                player.ID = i + 2;
                player.Username = I2.Loc.ScriptLocalization.Get("BOT") + " #" + (i + 1);
                player.CarName = Settings.BotCars[i].car;
                player.CarSkin = Settings.BotCars[i].skin;
                // Bot upgrades are scaled by the bot's own difficulty, not by the player's
                // upgrades.
                player.Upgrades = CarManager.Instance.GetUpgrades(player.CarName, Settings.BotCars[i].difficulty);
                GameRoom.CurrentRoom.Players.Add(player);
            }
        }
        else {
            // Loops backward, so removing a player doesn't skip the next entry.
            for (int i = GameRoom.CurrentRoom.Players.Count - 1; i >= 0; i--) {
                MyPlayer p = GameRoom.CurrentRoom.Players[i];
                if (String.IsNullOrEmpty(p.CarName)) {
                    Debug.LogError("Removing player " + p.ID + " because car not found in metadata.");
                    MultiplayerHelper._OnPlayerDisconnected(p);
                }
            }
        }

        if (Settings.GhostViewMode) {
            return;
        }

        List<MyPlayer> players = GameRoom.CurrentRoom.Players;

        // Offline grid order is random; online, GetMultiplayerStartPosition places each player by
        // spawn order.
        if (!GlobalSettings.IsMultiplayer) {
            players.Shuffle();
        }

        for (int i = 0; i < players.Count; i++) {
            ArcadeCarController car = null;
            // Offline, indices past the last spawn slot share the last slot. Example: 8 players
            // and 6 slots put players 5, 6 and 7 on slot 5.
            int pos = GlobalSettings.IsMultiplayer ? GetMultiplayerStartPosition(players[i]) : Math.Min(i, SceneReferences.Instance.GetSpawnCount() - 1);

            Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(pos);
            Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(pos);
            StoredCar carData = CarManager.Instance.FindCar(players[i].CarName);
            int skinIndex = carData.GetSkinId(players[i].CarSkin);
            ArcadeCarController.CarType cType = ArcadeCarController.CarType.PLAYER;

            switch (players[i].PlayerType) {
                case MyPlayer.Type.BOT:
                    cType = ArcadeCarController.CarType.BOT;
                    break;

                case MyPlayer.Type.ONLINE_PLAYER:
                case MyPlayer.Type.ONLINE_BOT:
                    cType = ArcadeCarController.CarType.MULTIPLAYER;
                    break;
            }

            Debug.Log("Init car for " + players[i].ID);
            if (String.IsNullOrEmpty(players[i].CarName)) {
                Debug.LogError("No car info: " + players[i].Metadata.ToString());
            }
            car = SpawnCar(players[i].CarName, skinIndex, spawnPos, spawnOrientation, cType);
            car.SetPlayer(players[i]);
            car.SetUpgrades(players[i].Upgrades);
            car.name = players[i].Username;

            if (players[i].PlayerType == MyPlayer.Type.BOT) {
                car.GetComponent<CarInputController>().controlType = ControlType.AI;
                car.multiplayerCar.playerName.SetActive(false);
                car.tag = "BotCar";
                // Bot IDs were assigned as BotCars index + 2, so each bot takes the BotCars entry
                // its car and upgrades came from, whatever the shuffled order.
                car.GetComponent<CarAIController>().SetBotDifficulty(Settings.BotCars[players[i].ID - 2]);
            } else if (players[i].PlayerType == MyPlayer.Type.PLAYER) {
                car.name = "PlayerCar";
                PlayerCar = car;
                CameraController.Instance.SetTarget(PlayerCar);
            }

            // Only the master runs online bots, at the difficulty stored in the bot's metadata, or
            // 0 if none is stored.
            if (players[i].IsMultiplayerBot && MyPlayer.Me.IsMaster) {
                car.ActivateBot(players[i].Metadata.GetFloat("difficulty", 0f));
            }
        }

        // The master passes the room's online bots to its own player data, since no other client
        // drives them.
        if (MyPlayer.Me.IsMaster) {
            MyPlayer.Me.IncludePlayersInData = GameRoom.CurrentRoom.GetMultiplayerBots();
        }
    }

    /// <summary>
    /// Spawns one bot on a fixed car at slot 0. It needs at least one entry in Settings.BotCars for
    /// its difficulty.
    /// </summary>
    public void SpawnTestBot() {
        ArcadeCarController car = null;

        Vector3 spawnPos = SceneReferences.Instance.GetSpawnPosition(0);
        Quaternion spawnOrientation = SceneReferences.Instance.GetSpawnOrientation(0);
        int skinIndex = 0;
        car = SpawnCar("1.Mini", skinIndex, spawnPos, spawnOrientation, ArcadeCarController.CarType.BOT);
        car.SetUpgrades(CarManager.Instance.GetUpgrades("1.Mini"));
        car.name = "Bot #" + 1;
        car.tag = "BotCar";
        car.GetComponent<CarInputController>().controlType = ControlType.AI;
        car.GetComponent<CarAIController>().SetBotDifficulty(Settings.BotCars[0]);
        car.GetComponent<MultiplayerCar>().playerName.SetActive(false);
    }

    /// <summary>
    /// Sorts players by ID and takes the given player's index, then walks SpawnOrder. Entries not
    /// below the player count are skipped, and the valid entries before the one equal to the index
    /// give the slot. Example: SpawnOrder {3,0,2,1}, 3 players, index 2. The 3 is skipped, the 0
    /// counts as one, then the 2 matches, so the slot is 1. If nothing matches, the index itself is
    /// used. The result is clamped to the available spawn slots.
    /// </summary>
    public int GetMultiplayerStartPosition(MyPlayer player) {
        int[] spawnOrder = GameRoom.CurrentRoom.SpawnOrder;
        List<MyPlayer> playerList = GameRoom.CurrentRoom.Players.OrderBy(p => p.ID).ToList();
        int startPos = playerList.IndexOf(player);
        if(startPos < 0) {
            Debug.LogError("Spawn pos: " + startPos);
        }
        int startPosition = 0;

        for (int j = 0; j < spawnOrder.Length; j++) {
            if (spawnOrder[j] >= playerList.Count) {
                continue;
            }

            if (spawnOrder[j] == startPos) {
                startPos = startPosition;
                break;
            } else {
                startPosition++;
            }
        }

        startPos = Mathf.Clamp(startPos, 0, SceneReferences.Instance.GetSpawnCount() - 1);

        return startPos;
    }

    public void ActivateCars(bool active) {

        foreach (ArcadeCarController c in Cars) {
            c.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Cars is sorted with the controllers' own comparison each physics step while the race runs,
    /// so list order stays the live race order that GetPosition reads.
    /// </summary>
    void FixedUpdate() {
        if (Race.Instance.RaceState == Race.State.STARTED) {
            gameTimer += Time.fixedDeltaTime;

            Cars.Sort();
        }
    }

    /// <summary>
    /// Returns the car's 1-based index in the sorted Cars list. A car not in the list also gets 1.
    /// </summary>
    public int GetPosition(ArcadeCarController car) {
        int n = Cars.Count;
        int pos = 1;
        for (int i = 0; i < n; i++) {
            if (Cars[i] == car) {
                return pos;
            }
            pos++;
        }
        return 1;
    }

    /// <summary>
    /// Coroutine: start it with StartCoroutine to wake a car after a delay in seconds, counted in
    /// scaled time.
    /// </summary>
    public IEnumerator WakeUpCar(ArcadeCarController car, float wait) {
        yield return new WaitForSeconds(wait);
        car.WakeUp();
    }

    /// <summary>
    /// Gives bots that haven't finished a time: their lap time so far plus 0.2 s for each unit
    /// their race progress differs from the player's. Example: lap time 90 and progress 15 apart
    /// give 93. In a beginner league cup race, every car also gets a delta rank from its placement.
    /// </summary>
    public void FinishBots() {

        Debug.Log("Finish Bots");

        int playerRace = PlayerCar.GetRaceProgress();
        int playerRank = MyPlayer.Me.Rank;
        bool isBeginnerLeague = MyPlayer.Me.LeagueNumber == 0 && currentCupTrack != null;

        for (int i = 0; i < Cars.Count; i++) {
            ArcadeCarController c = Cars[i];
            if (c.IsBot() && c.player.TotalTime <= 0) {
                int extraTime = Mathf.Abs(playerRace - c.GetRaceProgress());
                c.player.TotalTime = c.lapCheck.TotalTime + extraTime * .2f;
            }
        }

        if (isBeginnerLeague) {
            for (int i = 0; i < Cars.Count; i++) {
                ArcadeCarController c = Cars[i];
                c.player.DeltaRank = RankSystem.Instance.GetBeginnerLeagueDeltaRank(c.player.Placement);
                if (c.IsBot()) {
                    // Integer Range excludes the upper bound, so bot ranks fall in 25–44, or up to
                    // one below the player's rank when that is higher than 45.
                    c.player.Rank = UnityEngine.Random.Range(25, Math.Max(45, playerRank));
                }
                else if (c.IsPlayer()) {
                    c.player.Rank += c.player.DeltaRank;
                }
            }
        }
    }
}
