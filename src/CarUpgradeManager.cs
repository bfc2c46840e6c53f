/*
 * Supplies upgrade and skin prices for a car and builds per-stat upgrade data. Prices come from
 * the car's entry in the latest economy response. GetUpgradeData combines the owned upgrade count
 * from CarManager with the car's own limits, its stat range and a price multiplier from the
 * serialized settings. Awake registers the first instance as the singleton and subscribes it to
 * cloud-prefs loads, where shared loads trigger ParseSharedJson again. The static UpgradeDone lets
 * other code broadcast OnCarUpgraded.
 */
using System;
using UnityEngine;
using SimpleJson;

public class CarUpgradeManager : MonoBehaviour {
    /// <summary>
    /// Assigned by the first instance that runs Awake. Later instances neither replace it nor
    /// subscribe to cloud loads.
    /// </summary>
    public static CarUpgradeManager Instance = null;

    /// <summary>
    /// Inspector-tunable price factors, one per upgrade type. GetUpgradeData copies the matching
    /// multiplier into UpgradeData.multiplier.
    /// </summary>
    [Serializable]
    public class Settings {
        public float speedPriceMultiplier = 2.5f;
        public float accelerationPriceMultiplier = 1.25f;
        public float handlingPriceMultiplier = 0.75f;
        public float nitroPriceMultiplier = 1f;
        public float offroadPriceMultiplier = 0.5f;

        public int startPrice = 200;
        public int maxPrice = 30000;
        public int priceRounder = 100;

    }

    /// <summary>
    /// Snapshot of one stat for one car: count is the number of owned upgrades, capped at
    /// countTotal, and defaultValue and maxValue give the stat's range.
    /// </summary>
    [Serializable]
    public class UpgradeData {
        public UpgradeType type;

        public int count;
        public int countTotal;
        public float multiplier;
        public float defaultValue;
        public float maxValue;
    }

    /// <summary>
    /// The numeric values act as indexes into the upgradePrices array and as the int passed to
    /// CarManager.GetUpgradeCount.
    /// </summary>
    public enum UpgradeType {
        SPEED = 0,
        ACCELERATION = 1,
        HANDLING = 2,
        NITRO = 3,
        OFFROAD = 4,
    }

    public Settings settings;

    private void Awake() {
        if(Instance == null) {
            Instance = this;
            this.ParseSharedJson(string.Empty);

            // Subscribed only by the singleton, so a cloud reload can reparse the shared settings.
            CloudPlayerPrefs.OnLoaded += OnCloudLoad;
        }
    }

    private void OnDestroy() {
        CloudPlayerPrefs.OnLoaded -= OnCloudLoad;
    }

    void OnCloudLoad(CloudPlayerPrefs prefs) {
        // Only a shared prefs load triggers a reparse. Other loads are ignored.
        if(prefs.IsShared) {
            this.ParseSharedJson(string.Empty);
        }
    }

    public static event Action<UpgradeType, int> OnCarUpgraded;

    public static void UpgradeDone(UpgradeType type, int price) {
        if(OnCarUpgraded != null) {
            OnCarUpgraded(type, price);
        }
    }

    /// <summary>
    /// Looks up cars[prefabName].upgradePrices and returns the entry at the upgrade type's index.
    /// ACCELERATION reads element 1, so prices [500, 800] return 800. A missing key, or an array
    /// that is too short, such as [500] for ACCELERATION, yields 1000.
    /// </summary>
    public int GetUpgradePrice(StoredCar car, UpgradeType upgradeType) {
        var cars = EconomyHelper.LatestResponse.GetJson("cars");
        var carJson = cars.GetJson(car.prefabName);
        if(carJson.ContainsKey("upgradePrices")) {
            int ind = (int)upgradeType;

            var prices = (JsonArray)carJson["upgradePrices"];
            if(prices.Count > ind) {
                // The element is parsed through its string form, so a non-integer entry makes
                // int.Parse throw a FormatException.
                return int.Parse(prices[ind].ToString());
            }
        }

        return 1000;
    }

    /// <summary>
    /// Returns the skin's price from the car's skinPrices object, or 1 when the skin name is not
    /// listed there.
    /// </summary>
    public int GetSkinPrice(StoredCar car, string skinName) {
        var cars = EconomyHelper.LatestResponse.GetJson("cars");
        var carJson = cars.GetJson(car.prefabName);
        var priceList = carJson.GetJson("skinPrices");
       
        return priceList.GetInt(skinName, 1);
    }

    /// <summary>
    /// Each case caps the owned count with Mathf.Min against the car's limit, so a stored count of
    /// 7 on a car with speedCount 5 reports 5 of 5.
    /// </summary>
    public UpgradeData GetUpgradeData(StoredCar car, UpgradeType upgradeType) {
        var data = new UpgradeData();
        switch(upgradeType) {
            case UpgradeType.SPEED:
            data.count = Mathf.Min(CarManager.Instance.GetUpgradeCount(car.prefabName, (int)UpgradeType.SPEED), car.speedCount);
            data.countTotal = car.speedCount;
            data.multiplier = settings.speedPriceMultiplier;
            // The speed range is taken from normalMaxSpeed in both the default and max value sets.
            data.defaultValue = car.defaultValues.normalMaxSpeed;
            data.maxValue = car.maxValues.normalMaxSpeed;


            break;
            case UpgradeType.ACCELERATION:
            data.count = Mathf.Min(CarManager.Instance.GetUpgradeCount(car.prefabName, (int)UpgradeType.ACCELERATION), car.accelerationCount);
            data.countTotal = car.accelerationCount;
            data.multiplier = settings.accelerationPriceMultiplier;
            data.defaultValue = car.defaultValues.acceleration;
            data.maxValue = car.maxValues.acceleration;


            break;
            case UpgradeType.HANDLING:
            data.count = Mathf.Min(CarManager.Instance.GetUpgradeCount(car.prefabName, (int)UpgradeType.HANDLING), car.handlingCount);
            data.countTotal = car.handlingCount;
            data.multiplier = settings.handlingPriceMultiplier;
            // Handling maps to the turnSpeed stat.
            data.defaultValue = car.defaultValues.turnSpeed;
            data.maxValue = car.maxValues.turnSpeed;

            break;
            case UpgradeType.NITRO:
            data.count = Mathf.Min(CarManager.Instance.GetUpgradeCount(car.prefabName, (int)UpgradeType.NITRO), car.nitroCount);
            data.countTotal = car.nitroCount;
            data.multiplier = settings.nitroPriceMultiplier;
            // Nitro maps to boostPerSecond.
            data.defaultValue = car.defaultValues.boostPerSecond;
            data.maxValue = car.maxValues.boostPerSecond;

            break;
            case UpgradeType.OFFROAD:
            data.count = Mathf.Min(CarManager.Instance.GetUpgradeCount(car.prefabName, (int)UpgradeType.OFFROAD), car.offroadCount);
            data.countTotal = car.offroadCount;
            data.multiplier = settings.offroadPriceMultiplier;
            data.defaultValue = car.defaultValues.offroad;
            data.maxValue = car.maxValues.offroad;
            break;
        }

        return data;
    }
}
