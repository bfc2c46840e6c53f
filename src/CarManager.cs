/*
 * Holds the catalogue of drivable cars and answers questions about them from the latest economy
 * response: which part slots are owned, how many upgrades each stat has, and which skins were
 * bought. From those counts it computes each car's effective stats. It builds a playable car by
 * merging a car prefab from Resources into the shared BaseCar controller. The selected car is
 * stored in CloudPlayerPrefs. Awake must run first, because it sets Instance, fills partNames and
 * subscribes to cloud loads, which reload each StoredCar's shared overrides.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using SimpleJson;

public class CarManager : MonoBehaviour {

    /// <summary>
    /// Fallback prefab name used by GetSelectedCar and GetSelectedCarID when no car is stored or
    /// the stored one is locked.
    /// </summary>
    public static string startingCar = "2.Datsun";

    /// <summary>
    /// Reset to false in Awake; while true, StoredCar.LoadFromShared skips applying shared cloud
    /// data.
    /// </summary>
    public bool EditMode;

    [Serializable]
    public class CarPartDef : object
    {
        public string car;
        public CarManager.CarPart part;
        public bool isNew;
        public bool carUnlocked;

        public CarPartDef(string car, CarPart part, bool isNew, bool carUnlocked)
        {
            this.car = car;
            this.part = part;
            this.isNew = isNew;
            this.carUnlocked = carUnlocked;
        }
    }

    public enum CarPart
    {
        ENGINE,

        TRANSMISSION,

        EXHAUST,

        NITROUS,

        BODY
    }

    public GameObject BaseCar;

    /// <summary>
    /// Index order matters: GetCar, GetSelectedCarID and SimilarCars treat a car's position in this
    /// list as its id and rank. FindCar falls back to element 0.
    /// </summary>
    public List<StoredCar> Cars = new List<StoredCar>();

    /// <summary>
    /// Indexed by the CarPart ordinal in GetPartSprite, so entries must follow the enum order
    /// ENGINE to BODY.
    /// </summary>
    public List<Sprite> partIcons = new List<Sprite>();

    /// <summary>
    /// Filled once in Awake; GetPartName throws KeyNotFoundException on an instance whose Awake did
    /// not fill it.
    /// </summary>
    public Dictionary<CarManager.CarPart, string> partNames = new Dictionary<CarPart, string>();

    public static event Action<string> OnCarUnlocked;

    public Sprite DefaultIcon;

    public static CarManager Instance { get; private set; }

    /// <summary>
    /// Counts cars whose five part slots are all owned. GetCarParts returns at most five entries,
    /// so "&gt;= 5" means every slot is true. Unlike IsCarUnlocked, this has no multiplayer test
    /// client shortcut.
    /// </summary>
    public int GetUnlockedCarCount()
    {
        var count = 0;
        for (var index = 0; index < this.Cars.Count; index++)
        {
            if (this.GetCarParts(this.Cars[index].prefabName).Count >= 5)
            {
                count++;
            }
        }
        return count;
    }

    private void Awake()
    {
        // Only the first CarManager becomes Instance. A later one stays alive but fills no names
        // and subscribes to nothing.
        if (Instance == null)
        {
            EditMode = false;
            Instance = this;

            // Part labels come only from this map, not from the enum member names.
            partNames.Add(CarPart.ENGINE, "Engine");
            partNames.Add(CarPart.TRANSMISSION, "Turbo");
            partNames.Add(CarPart.EXHAUST, "Transmission");
            partNames.Add(CarPart.NITROUS, "Nitrous");
            partNames.Add(CarPart.BODY, "Tires");

            foreach(StoredCar car in Cars)
            {
                car.LoadFromShared();
            }

            // When shared cloud prefs finish loading later, OnCloudLoad reapplies them to every
            // car.
            CloudPlayerPrefs.OnLoaded += OnCloudLoad;
        }
    }

    private void OnDestroy()
    {
        // Runs on every instance; removing a handler that was never added leaves the event
        // unchanged.
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    void OnCloudLoad(CloudPlayerPrefs prefs)
    {
        // Only shared prefs carry car overrides, so per-player loads are ignored.
        if (prefs.IsShared)
        {
            foreach (StoredCar car in Cars)
            {
                car.LoadFromShared();
            }
        }
    }

    /// <summary>
    /// Builds one UPDATE statement per car with its fully upgraded stats. t = 1 makes the
    /// two-argument GetUpgrades return maxValues. The result is Base64-serialized and written to
    /// the log.
    /// </summary>
    private void PrintCarUpgradeSQL()
    {
        string sql = string.Empty;
        foreach (StoredCar car in Cars)
        {
            var upgrade = GetUpgrades(car, 1.0f);
            string serialized = System.Convert.ToBase64String(upgrade.Serialize());
            sql += "UPDATE challenges SET car = JSON_SET(car, '$.upgrades', '" + serialized + "') WHERE car->'$.car' = '" + car.prefabName + "';\n";
        }
        Debug.Log(sql);
    }

    public StoredCar GetCar(int id)
    {
        // Out-of-range ids snap to the ends, for example id 7 with five cars returns Cars[4]. Cars
        // must not be empty.
        id = Mathf.Clamp(id, 0, Cars.Count - 1);
        return Cars[id];
    }

    public string GetPartName(CarPart partType)
    {
        return partNames[partType];
    }

    /// <summary>
    /// Instantiates the generic controller, then loads "Cars/" + carName and moves all of that
    /// prefab's children under the controller. It rewires tires, sounds, model, skin, effects and
    /// tire marks, then destroys the emptied prefab object. Tires 0 and 1 are used as rear left and
    /// right, so the prefab needs at least two TireControllers in that order.
    /// </summary>
    public ArcadeCarController SpawnCar(string carName, int skin, Vector3 pos, Quaternion rot, ArcadeCarController.CarType type)
    {
        ArcadeCarController mainCar = GameObject.Instantiate<GameObject>(BaseCar, pos, rot).GetComponent<ArcadeCarController>();
        mainCar.carType = type;

        // Spawn the actual car
        Debug.Log("Trying to instantiate " + carName);
        // Resources.Load returns null for an unknown name, and Instantiate then throws; no name
        // check happens here.
        GameObject carObj = GameObject.Instantiate<GameObject>(Resources.Load<GameObject>("Cars/" + carName));
        StoredCar storedCar = carObj.GetComponent<StoredCar>();

        // Setup transform hierarchy and tire/rigidbody reference
        Rigidbody mainCarRigidbody = mainCar.GetComponent<Rigidbody>();
        mainCarRigidbody.mass = storedCar.Mass;
        // Clears any tires already on BaseCar, so that only the loaded car's TireControllers drive
        // the shared Rigidbody.
        mainCar.tires.Clear();
        foreach (TireController ctcontroller in storedCar.GetComponentsInChildren<TireController>())
        {
            ctcontroller.rigidbody = mainCarRigidbody;
            ctcontroller.car = mainCar;
            mainCar.tires.Add(ctcontroller);
        }
        // Iterates backwards because SetParent removes the child from storedCar.transform, which
        // would shift the forward indices.
        for (int i = storedCar.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = storedCar.transform.GetChild(i);
            child.SetParent(mainCar.transform, false);
        }

        // Assign car sounds to main controller
        mainCar.carSounds = mainCar.GetComponentInChildren<CarSoundController>();

        mainCar.carSounds.sharedSounds = mainCar.GetComponent<CarSoundsShared>();

        // Assign car model to main controller
        mainCar.model = storedCar.CarMesh.parent;


        // Assign skin
        skin = Mathf.Clamp(skin, 0, storedCar.Skins.Count - 1);

        // Ghost cars get a material copy in one of two ways. In normal mode the body and tires get
        // separate instances of the scene's ghost material. In ghost view mode every body renderer
        // shares one copy of the first renderer's own material.
        if (mainCar.carType == ArcadeCarController.CarType.GHOST)
        {
            if (!GameManager.Instance.Settings.GhostViewMode)
            {
                Material ghostMat = new Material(SceneReferences.Instance.ghostMaterial);
                Material ghostTireMat = new Material(SceneReferences.Instance.ghostMaterial);
                foreach (MeshRenderer mr in storedCar.CarMesh.GetComponentsInChildren<MeshRenderer>())
                {
                    mr.material = ghostMat;
                }
                foreach (TireController tire in mainCar.tires)
                {
                    tire.GetComponentInChildren<MeshRenderer>().sharedMaterial = ghostTireMat;
                }
            }
            else
            {
                MeshRenderer[] allRenderers = storedCar.CarMesh.GetComponentsInChildren<MeshRenderer>();
                Material m = new Material(allRenderers[0].material);
                for (int i = 0; i < allRenderers.Length; i++)
                    allRenderers[i].material = m;
            }
        }

        // The skin index was clamped just above, so a bad index picks the first or last skin
        // instead of throwing.
        mainCar.textureName = storedCar.Skins[skin].uniqueID;
        mainCar.carRenderers = storedCar.CarMesh.GetComponentsInChildren<MeshRenderer>();

        // Setup car visual effect references
        CarEffectsController effectsController = mainCar.GetComponent<CarEffectsController>();
        effectsController.rearLeft = mainCar.tires[0];
        effectsController.rearRight = mainCar.tires[1];
        effectsController.visibilityHelper = mainCar.model.GetComponentInChildren<CarVisibilityHelper>();
        effectsController.fireLeft = storedCar.fireLeft;
        effectsController.fireRight = storedCar.fireRight;

        // Setup tire marks
        TireMarkGenerator[] tireMarks = mainCar.GetComponentsInChildren<TireMarkGenerator>();
        // Prefers generators found under the car; otherwise it uses the controller's
        // TireMarkGenerators list. Either source must hold at least two entries.
        if (tireMarks.Length > 0)
        {
            tireMarks[0].tire = mainCar.tires[0];
            tireMarks[1].tire = mainCar.tires[1];
        }
        else
        {
            mainCar.TireMarkGenerators[0].tire = mainCar.tires[0];
            mainCar.TireMarkGenerators[1].tire = mainCar.tires[1];
        }


        mainCar.SetStoredCar(storedCar);
        mainCar.SetCarPositionRaycast(mainCar.transform.position);


        // Setup network interpolation
        mainCar.model.SetParent(mainCar.interpolateRoot, true);
        // Model, tires and name label move under interpolateRoot with world pose kept, so
        // smoothing that root moves the visuals without moving the physics body.
        for (int i = 0; i < mainCar.tires.Count; i++)
        {
            mainCar.tires[i].transform.SetParent(mainCar.interpolateRoot, true);
        }
        mainCar.GetComponent<MultiplayerCar>().playerName.transform.SetParent(mainCar.interpolateRoot, true);

        // By this point all children have been reparented, so only the prefab root and its
        // components are destroyed.
        GameObject.Destroy(carObj);
        return mainCar;
    }

    public Sprite GetPartSprite(CarPart partType)
    {
        return partIcons[(int)partType];
    }

    /// <summary>
    /// Reads cars[carName].upgrades[slot] from EconomyHelper.LatestResponse. A missing array or a
    /// short one gives 0; for example, upgrades [2,0,5] gives 5 for slot 2 and 0 for slot 3.
    /// </summary>
    public int GetUpgradeCount(string carName, int slot)
    {
        var upgrades = EconomyHelper.LatestResponse.GetJson("cars").GetJson(carName);
        if (upgrades.ContainsKey("upgrades"))
        {
            var arr = (JsonArray)upgrades["upgrades"];
            if (arr.Count > slot)
            {
                return int.Parse(arr[slot].ToString());
            }
        }
        return 0;
    }

    /// <summary>
    /// Sums slots 0 to 4. A car with upgrades [1,2] gives 3, because the missing slots count as 0.
    /// </summary>
    public int GetTotalUpgradeCount(string carName)
    {
        int total = 0;
        for(int i = 0; i < 5; i++)
        {
            total += GetUpgradeCount(carName, i);
        }
        return total;
    }

    /// <summary>
    /// Same lookup as GetUpgradeCount, but on the "parts" array cast to bool. A missing or short
    /// array means the part is not owned.
    /// </summary>
    public bool HasCarPart(string carName, int slot)
    {
        var parts = EconomyHelper.LatestResponse.GetJson("cars").GetJson(carName);
        if (parts.ContainsKey("parts"))
        {
            var arr = (JsonArray)parts["parts"];
            if (arr.Count > slot)
            {
                bool owned = (bool)arr[slot];
                return owned;
            }
        }
        return false;
    }

    /// <summary>
    /// GetSkinId returns 0 for an unknown name, so an unknown skin is checked against the first
    /// skin's price. If that price is zero, the check returns true.
    /// </summary>
    public bool IsSkinUnlocked(StoredCar storedCar, string skin)
    {
        // Free
        if (storedCar.GetSkin(storedCar.GetSkinId(skin)).price <= 0)
            return true;

        var skins = EconomyHelper.LatestResponse.GetJson("cars").GetJson(storedCar.prefabName);
        if (skins.ContainsKey("skins"))
        {
            var arr = (JsonArray)skins["skins"];
            if (arr.Contains(skin))
            {
                return true;
            }
        }
        return false;
    }

    public CarProperties.Values GetUpgrades(string carName)
    {
        return GetUpgrades(FindCar(carName));
    }

    public CarProperties.Values GetUpgrades(string carName, float t)
    {
        return GetUpgrades(FindCar(carName), t);
    }

    /// <summary>
    /// For each stat, the owned count divided by that category's step count is clamped to 0..1 and
    /// used to lerp from defaultValues to maxValues. For example, 2 of 5 speed upgrades with
    /// default 0.4 and max 0.9 gives 0.4 + 0.4 × 0.5 = 0.6. HANDLING drives three stats and NITRO
    /// drives two.
    /// </summary>
    public CarProperties.Values GetUpgrades(StoredCar values)
    {
        CarProperties.Values upgraded = new CarProperties.Values();
        upgraded.normalMaxSpeed = Mathf.Lerp(values.defaultValues.normalMaxSpeed, values.maxValues.normalMaxSpeed, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.SPEED) / (float)values.speedCount));
        upgraded.acceleration = Mathf.Lerp(values.defaultValues.acceleration, values.maxValues.acceleration, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.ACCELERATION) / (float)values.accelerationCount));
        upgraded.driftFriction = Mathf.Lerp(values.defaultValues.driftFriction, values.maxValues.driftFriction, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.HANDLING) / (float)values.handlingCount));
        upgraded.normalfriction = Mathf.Lerp(values.defaultValues.normalfriction, values.maxValues.normalfriction, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.HANDLING) / (float)values.handlingCount));
        upgraded.turnSpeed = Mathf.Lerp(values.defaultValues.turnSpeed, values.maxValues.turnSpeed, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.HANDLING) / (float)values.handlingCount));
        upgraded.boostMaxSpeed = Mathf.Lerp(values.defaultValues.boostMaxSpeed, values.maxValues.boostMaxSpeed, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.NITRO) / (float)values.nitroCount));
        upgraded.boostPerSecond = Mathf.Lerp(values.defaultValues.boostPerSecond, values.maxValues.boostPerSecond, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.NITRO) / (float)values.nitroCount));
        upgraded.offroad = Mathf.Lerp(values.defaultValues.offroad, values.maxValues.offroad, Mathf.Clamp01((float)GetUpgradeCount(values.prefabName, (int)CarUpgradeManager.UpgradeType.OFFROAD) / (float)values.offroadCount));

        return upgraded;
    }

    /// <summary>
    /// The lower end is 75% of the default, floored at 0, so t = 0 gives a weaker car than the
    /// stock one. With default 0.4, max 0.8 and t = 0.5 the lower end is 0.3, giving 0.55.
    /// Mathf.Lerp clamps t to 0..1.
    /// </summary>
    public CarProperties.Values GetUpgrades(StoredCar values, float t)
    {
        CarProperties.Values upgraded = new CarProperties.Values();
        float minValue = 0.75f;
        upgraded.normalMaxSpeed = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.normalMaxSpeed), values.maxValues.normalMaxSpeed, t);
        upgraded.acceleration = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.acceleration), values.maxValues.acceleration, t);
        upgraded.driftFriction = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.driftFriction), values.maxValues.driftFriction, t);
        upgraded.normalfriction = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.normalfriction), values.maxValues.normalfriction, t);
        upgraded.turnSpeed = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.turnSpeed), values.maxValues.turnSpeed, t);
        upgraded.boostMaxSpeed = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.boostMaxSpeed), values.maxValues.boostMaxSpeed, t);
        upgraded.boostPerSecond = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.boostPerSecond), values.maxValues.boostPerSecond, t);
        upgraded.offroad = Mathf.Lerp(Mathf.Max(0f, minValue * values.defaultValues.offroad), values.maxValues.offroad, t);
        return upgraded;
    }
    
    public bool IsCarUnlocked(string carName)
    {
        // Any running MultiplayerTestClient unlocks every car, whatever its parts.
        if (MultiplayerTestClient.Instance != null)
            return true;
        return GetCarParts(carName).Count >= 5;
    }

    /// <summary>
    /// Slot i is checked in enum order, so the returned list keeps ENGINE..BODY ordering and leaves
    /// out unowned slots.
    /// </summary>
    public List<CarPart> GetCarParts(string carName)
    {
        List<CarPart> parts = new List<CarPart>();
        if (HasCarPart(carName, 0))
            parts.Add(CarPart.ENGINE);
        if (HasCarPart(carName, 1))
            parts.Add(CarPart.TRANSMISSION);
        if (HasCarPart(carName, 2))
            parts.Add(CarPart.EXHAUST);
        if (HasCarPart(carName, 3))
            parts.Add(CarPart.NITROUS);
        if (HasCarPart(carName, 4))
            parts.Add(CarPart.BODY);
        return parts;
    }

    public List<string> GetCarNames()
    {
        List<string> names = new List<string>();
        foreach (StoredCar car in Cars)
        {
            names.Add(car.prefabName);
        }
        return names;
    }

    /// <summary>
    /// Returns the first match by prefabName. An unknown name silently yields Cars[0], and every
    /// name-based overload above inherits this fallback.
    /// </summary>
    public StoredCar FindCar(string carName)
    {
        foreach (StoredCar car in Cars)
        {
            if (car.prefabName == carName)
                return car;
        }
        // Return the first car as default
        return Cars[0];
    }


    /// <summary>
    /// Returns cars around the player car. More difficulty will return stronger cars
    /// </summary>
    public List<StoredCar> SimilarCars(string carName, int count, float difficulty)
    {
        StoredCar car = FindCar(carName);
        int index = Cars.IndexOf(car);
        // The lower bound drops up to two places below the car as difficulty falls toward 0; the
        // cast truncates toward zero. It is clamped to 0..Count-3. For example, with 10 cars,
        // index 5 and difficulty 0.5: 5 - 1 = 4.
        int lowerBound = Mathf.Clamp((int)(index-(1f-difficulty)*2), 0, Cars.Count - 1-2);
        int same = Mathf.Min(index + 2, Cars.Count - 1);
        // When the lower bound did not drop, the upper bound stretches from index+2 to index+3 so
        // the range keeps some width. For example, with difficulty 1 and index 5 the picks come
        // from 5..8.
        if(lowerBound == index)
            same = Mathf.Min(index + 3, Cars.Count - 1);
        List<StoredCar> returnedCars = new List<StoredCar>();
        for (int i = 0; i < count; i++)
        {
            // Random.Range with int arguments excludes its maximum, so "same + 1" makes "same" a
            // possible pick. Picks are independent, so a car can appear more than once.
            returnedCars.Add(Cars[UnityEngine.Random.Range(lowerBound, same + 1)]);
        }
        return returnedCars;
    }

    public void SelectCar(string carName)
    {
        CloudPlayerPrefs.Instance.SetString("selected_car", carName);
    }

    public void SelectCar(StoredCar car)
    {
        SelectCar(car.prefabName);
    }

    public StoredCar GetSelectedCar()
    {
        string defaultCarName = startingCar;
        string selectedCarName = (string)CloudPlayerPrefs.Instance.GetString("selected_car", defaultCarName);

        // Catch edge cases
        if (!IsCarUnlocked(selectedCarName))
        {
            // Writes the default back to CloudPlayerPrefs so the locked choice is not read again.
            // The default itself is not checked for being unlocked.
            SelectCar(defaultCarName);
            selectedCarName = defaultCarName;
        }

        return FindCar(selectedCarName);
    }

    /// <summary>
    /// Returns the last index whose name matches, or 0 when none does. Unlike GetSelectedCar, it
    /// does not check whether the car is unlocked.
    /// </summary>
    public int GetSelectedCarID()
    {
        string selectedCarName = (string)CloudPlayerPrefs.Instance.GetString("selected_car", startingCar);
        int carID = 0;
        for (int i = 0; i < Cars.Count; i++)
        {
            if (Cars[i].prefabName == selectedCarName)
                carID = i;
        }
        return carID;
    }

    public StoredCar GetRandomCar()
    {
        // The int overload of Random.Range excludes its upper bound, so every index 0..Count-1 is
        // possible. Cars must not be empty.
        return Cars[UnityEngine.Random.Range(0, Cars.Count)];
    }
}
