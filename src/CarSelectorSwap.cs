/*
 * Drives the garage car picker: it keeps one garage model per car index, shows only the current
 * one, points the shadow projector at it and fills the name and five stat bars from CarManager.
 * SelectCar clamps the index and sets currentCar before any model is loaded, because
 * GetCarTransform builds a missing model from currentCar's prefab name. UpdateCarMenu switches the
 * garage between lock and normal menus by part count and rebuilds the skin atlas, and the previous
 * and next buttons chain SelectCar, TrySelectCar and UpdateCarMenu.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using I2.Loc;

public class CarSelectorSwap : MonoBehaviour
{
	public Transform carRoot;
	public TextMeshProUGUI carName;
	public StatsItem speedBar;
	public StatsItem accelerationBar;
	public StatsItem handlingBar;
	public StatsItem nitroBar;
	public StatsItem offroadBar;
	public Camera UICamera;
	public CarUnlockMenuController carUnlock;
	public Material tireMaterial;
	private string currentCar;

	private GarageController garage;

	public DynamicShadowProjector.DrawTargetObject shadowRenderer;

	private StoredCar selectedCar;
	private int currentCarID = 0;

	/// <summary>
	/// Instantiated garage models by car index; each is created on first view and kept, then only
	/// toggled active.
	/// </summary>
	private Dictionary<int, Transform> cars = new Dictionary<int, Transform>();

	private void Awake()
	{
		garage = GetComponentInParent<GarageController>();
	}

	public void OnDisable()
	{
	}

	public void OnEnable()
	{
		Debug.Log("car selector OnEnable");
		//update current car
		currentCar = CarManager.Instance.GetSelectedCar().prefabName;
		SelectCar(CarManager.Instance.GetSelectedCarID());
		//update the menu
		UpdateCarMenu(currentCarID);
	}

	public void HideCars(int carID)
	{
		var currentT = GetCarTransform(carID);

		foreach (var v in cars)
		{
			// Compared by transform, so every cached model except the one for carID is hidden; the
			// GetCarTransform call above may create that model first.
			if (currentT != v.Value)
			{
				v.Value.gameObject.SetActive(false);
			}
		}
	}

	private Transform GetCarTransform(int carID)
	{
		if (!cars.ContainsKey(carID))
		{
			// The prefab path is built from currentCar, not carID, so callers set currentCar to
			// the matching car before calling.
			var go = Resources.Load<GameObject>("Cars_garage/" + currentCar + "_garage");
			var car = Instantiate(go);

			car.transform.SetParent(carRoot, false);
			car.transform.localPosition = new Vector3(0, 0, 0);
			car.transform.localRotation = Quaternion.Euler(new Vector3(0, 140, 0));
			cars.Add(carID, car.transform);
		}

		return cars[carID];
	}

	public void SelectCar(int carID)
	{
		// With 8 cars, -1 clamps to 0 and 8 to 7, so the previous and next buttons stop at the
		// ends instead of wrapping.
		carID = Mathf.Clamp(carID, 0, CarManager.Instance.Cars.Count - 1);
		Debug.Log("select car: " + carID + ":" + CarManager.Instance.GetCar(carID).prefabName);

		this.currentCarID = carID;
		currentCar = CarManager.Instance.GetCar(carID).prefabName;
		HideCars(carID);

		GetCarTransform(carID).gameObject.SetActive(true);
		// The shadow projector follows the model now shown.
		shadowRenderer.target = GetCarTransform(carID);
	}

	public void UpdateSkin()
	{
		// Uses the index last set by SelectCar and that car's selected skin; the atlas is rebuilt
		// under the key carSelector on the model's carMesh.
		var carIndex = this.currentCarID;
		var selectedCar = CarManager.Instance.GetCar(carIndex);
		if (selectedCar != null)
		{
			var skin = selectedCar.GetSelectedSkin();
			if (skin != null)
			{
				var skinID = skin.uniqueID;
				SkinAtlasRenderer.Instance.Clear();
				SkinAtlasRenderer.Instance.AddSkin(selectedCar.carSkin, skin);
				SkinAtlasRenderer.Instance.AddCar("carSelector", skinID, GetCarTransform(carIndex).GetComponent<GarageCar>().carMesh.gameObject, false);
				SkinAtlasRenderer.Instance.Pack();
			}
			else
				Debug.LogError("selectorSwap:Skin null!");
		}
	}

	/// <summary>
	/// Same as the overload above, but the skin comes from the caller instead of the car's current
	/// selection.
	/// </summary>
	public void UpdateSkin(CarSkinDef skin)
	{
		var carIndex = this.currentCarID;
		var selectedCar = CarManager.Instance.GetCar(carIndex);
		if (selectedCar != null)
		{
			if (skin != null)
			{
				var skinID = skin.uniqueID;
				SkinAtlasRenderer.Instance.Clear();
				SkinAtlasRenderer.Instance.AddSkin(selectedCar.carSkin, skin);
				SkinAtlasRenderer.Instance.AddCar("carSelector", skinID, GetCarTransform(carIndex).GetComponent<GarageCar>().carMesh.gameObject, false);
				SkinAtlasRenderer.Instance.Pack();
			}
			else
				Debug.LogError("selectorSwap:Skin null!");
		}
	}

	private void LateUpdate()
	{
		
	}

	public StoredCar GetSelectedCar()
	{
		return selectedCar;
	}

	public bool TrySelectCar()
	{
		var car = CarManager.Instance.GetCar(currentCarID);
		var carParts = CarManager.Instance.GetCarParts(currentCar);
		// A car with at least 5 recorded parts becomes the selected car in CarManager; with fewer,
		// nothing changes and false is returned.
		if (carParts.Count >= 5)
		{
			CarManager.Instance.SelectCar(car);
			return true;
		}
		else
		{
			return false;
		}
	}

	public void UpdateCarMenu(int ID)
	{
		// Stored here and returned later by GetSelectedCar.
		selectedCar = CarManager.Instance.GetCar(ID);

		// Each bar gets the base value, the maximum, the upgrades bought for that stat and the
		// car's count for it.
		speedBar.UpdateStats(selectedCar.defaultValues.normalMaxSpeed, selectedCar.maxValues.normalMaxSpeed, CarManager.Instance.GetUpgradeCount(selectedCar.prefabName, (int)CarUpgradeManager.UpgradeType.SPEED), selectedCar.speedCount);
		accelerationBar.UpdateStats(selectedCar.defaultValues.acceleration, selectedCar.maxValues.acceleration, CarManager.Instance.GetUpgradeCount(selectedCar.prefabName, (int)CarUpgradeManager.UpgradeType.ACCELERATION), selectedCar.accelerationCount);
		handlingBar.UpdateStats(selectedCar.defaultValues.turnSpeed, selectedCar.maxValues.turnSpeed, CarManager.Instance.GetUpgradeCount(selectedCar.prefabName, (int)CarUpgradeManager.UpgradeType.HANDLING), selectedCar.handlingCount);
		nitroBar.UpdateStats(selectedCar.defaultValues.boostPerSecond, selectedCar.maxValues.boostPerSecond, CarManager.Instance.GetUpgradeCount(selectedCar.prefabName, (int)CarUpgradeManager.UpgradeType.NITRO), selectedCar.nitroCount);
		offroadBar.UpdateStats(selectedCar.defaultValues.offroad, selectedCar.maxValues.offroad, CarManager.Instance.GetUpgradeCount(selectedCar.prefabName, (int)CarUpgradeManager.UpgradeType.OFFROAD), selectedCar.offroadCount);

		var parts = CarManager.Instance.GetCarParts(selectedCar.prefabName);

		// Fewer than 5 parts shows the lock menu; the missing-parts list is refreshed only once
		// the player's level reaches the car's requiredLevel.
		if (parts.Count < 5)
		{
			garage.SetLockMenu();
			if (ExperienceManager.Instance.GetExperienceLevel().currentLevel >= selectedCar.requiredLevel)
			{
				//update missing parts
				carUnlock.UpdateParts(selectedCar.prefabName);
			}
		}
		else
		{
			garage.SetNormalMenu();
		}

		carName.text = ScriptLocalization.Get(selectedCar.carDisplayName);

		// The skin follows currentCarID, which every caller here passes as ID.
		UpdateSkin();
	}

	public void OnPreviousButton()
	{
		// Browsing also makes the car the selected one when it has all 5 parts; an incomplete car
		// leaves the earlier selection in place.
		SelectCar(currentCarID - 1);
		TrySelectCar();
		UpdateCarMenu(currentCarID);
	}

	public void OnNextButton()
	{
		SelectCar(currentCarID + 1);
		TrySelectCar();
		UpdateCarMenu(currentCarID);
	}

	public void UpdateCurrent()
	{
		// Re-runs selection and the menu refresh for the same index, showing and re-skinning the
		// same model.
		SelectCar(currentCarID);
		UpdateCarMenu(currentCarID);
	}
}
