/*
 * Holds one car's tuning and catalogue data: default and fully upgraded stat sets, upgrade steps
 * per category, visual references, prices and skins. CarManager.GetUpgrades uses the step counts
 * to interpolate between the two stat sets. On Awake, the component links its skins back to itself
 * and applies overrides from shared cloud prefs. Each car's selected skin index is stored in
 * CloudPlayerPrefs under "selected_skin" plus the prefab name.
 */
using SimpleJson;
using System;
using UnityEngine;
using System.Collections.Generic;

public class StoredCar : MonoBehaviour {

    [Serializable]
    public class Values
    {
        [Range(0f, 1f)]
        public float acceleration = 0.5f;

        [Range(0f, 1f)]
        public float normalMaxSpeed = 0.5f;

        [Range(0f, 1f)]
        public float boostMaxSpeed = 0.5f;

        [Range(0f, 1f)]
        public float turnSpeed = 0.5f;

        [Range(0f, 1f)]
        public float normalfriction = 0.5f;

        [Range(0f, 1f)]
        public float driftFriction = 0.5f;

        [Range(0f, 1f)]
        public float boostPerSecond = 0.5f;

        [Range(0f, 1f)]
        public float offroad = 0.5f;
    }

    /// <summary>
    /// With the default of five steps in each of five categories, this is 25.
    /// </summary>
    public int TotalUpgradeCount
    {
        get
        {
            return speedCount + accelerationCount + handlingCount + nitroCount + offroadCount;
        }
    }

    public Values defaultValues = new Values();

    public Values maxValues = new Values();

    public bool converted;

    /// <summary>
    /// These are denominators in CarManager.GetUpgrades; owned upgrades divided by a count give the
    /// stat's interpolation fraction.
    /// </summary>
    public int speedCount = 5;
    public int accelerationCount = 5;
    public int handlingCount = 5;
    public int nitroCount = 5;
    public int offroadCount = 5;

    public int requiredLevel = 1;

    public Transform CarMesh;

    [Range(1f, 20f)]
    public float Mass;

    public Transform fireLeft;
    public Transform fireRight;

    public int unlockPartPrice = 50;
    public int totalPrice = 50000;

    public int unlockXp = 100;

    public int unlockLeague;

    public string carDisplayName;
    public string prefabName;

    public Mesh highPolyTire;

    [SerializeField]
    private Sprite _icon;

    public Sprite shadowSprite;

    public Sprite icon
    {
        get
        {
            // Falls back to the manager's DefaultIcon, so CarManager.Instance must exist when this
            // is read.
            if (_icon == null) return CarManager.Instance.DefaultIcon;
                return _icon;
        }
        private set
        {
            _icon = value;
        }
    }

    public GameObject carSkin;

    [Range(0,30)]
    public int pitytimer;

    public List<CarSkinDef> Skins = new List<CarSkinDef>();

    public int garageDisplaySkin;
    
    private void Awake()
    {
        // The back-reference on each skin is set before any shared data is applied.
        for (int i = 0; i < Skins.Count; i++)
            Skins[i].car = this;
        LoadFromShared();
    }

    public void LoadFromShared()
    {
        // Needs CarManager.Instance to exist; edit mode skips overrides entirely.
        if (CarManager.Instance.EditMode)
            return;
        var carsJson = CloudPlayerPrefs.SharedInstance.GetJson("cars");
        // Overrides apply only when the shared "cars" object has a key equal to prefabName;
        // otherwise the serialized inspector values stay.
        if (carsJson.ContainsKey(prefabName))
        {
            var carJson = (JsonObject)carsJson[prefabName];
            this.ParseFromJson(carJson);
        }
    }

    public CarSkinDef GetRandomSkin()
    {
        return Skins[UnityEngine.Random.Range(0, Skins.Count)];
    }

    public CarSkinDef GetSelectedSkin()
    {
        // Clamps the saved index, so a stale value picks the first or last skin. Skins must not be
        // empty.
        return Skins[Mathf.Clamp(GetSelectedSkinIndex(), 0, Skins.Count - 1)];
    }

    public CarSkinDef GetSkin(int id)
    {
        id = Mathf.Clamp(id, 0, Skins.Count - 1);
        return Skins[id];
    }

    public CarSkinDef GetSkin(string skinName)
    {
        return GetSkin(GetSkinId(skinName));
    }

    public List<string> GetSkinNames()
    {
        List<string> names = new List<string>();
        foreach(CarSkinDef skin in Skins)
        {
            names.Add(skin.uniqueID);
        }
        return names;
    }

    /// <summary>
    /// Unknown names return 0, so GetSkin(string) and IsSkinUnlocked fall back to the first skin.
    /// </summary>
    public int GetSkinId(string name)
    {
        for(int i = 0; i < Skins.Count; i++)
        {
            if (Skins[i].uniqueID == name)
                return i;
        }
        return 0;
    }

    public int GetSelectedSkinIndex()
    {
        return (int)CloudPlayerPrefs.Instance.GetInt("selected_skin" + prefabName, 0);
    }

    /// <summary>
    /// Stores the id without clamping; GetSelectedSkin clamps it when reading, but
    /// GetSelectedSkinIndex returns it raw.
    /// </summary>
    public void SetSkin(int id)
    {
        CloudPlayerPrefs.Instance.SetInt("selected_skin" + prefabName, id);
    }
}
