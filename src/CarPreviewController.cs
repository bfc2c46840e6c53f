/*
 * Shows one car model in a preview that either spins or holds a fixed angle. InstantiateCar
 * creates a rotation handle under carRoot once, replaces any earlier preview with a fresh copy of
 * the car prefab from CarManager, lifts it by its tire layout, adds a flat shadow sprite, puts
 * everything on the player layer and rebuilds the skin atlas for it. When ShowSelectedCar is set,
 * OnEnable and the static popup-closed event both reload the car CarManager has selected, and
 * Update turns the handle every frame.
 */
using UnityEngine;

public class CarPreviewController : MonoBehaviour
{
	public Transform carRoot;
	public bool ShowSelectedCar = true;
	public bool highPolyTires;

	public Material tireMaterial;

	/// <summary>
	/// Handle that Update rotates; the car is a child of it, so the spin is about the handle's
	/// origin at carRoot, not the car's own pivot.
	/// </summary>
	private Transform carRotate;
	/// <summary>
	/// True means continuous spin; SetFixedRotation switches to holding rotateValue degrees about
	/// Y.
	/// </summary>
	private bool rotate = true;
	private float rotateValue = 0;

	private Transform previewCar;
	StoredCar car;
	int selectedSkin = -1;

	private void Start()
	{
		PopupController.OnPopupClosed += OnPopupClosed;
	}

	private void OnDestroy()
	{
		PopupController.OnPopupClosed -= OnPopupClosed;
	}

	public void OnPopupClosed()
	{
		// The event is static and can fire while this preview is hidden or disabled; the reload is
		// skipped then, and OnEnable reloads anyway once it becomes active.
		if (gameObject.activeInHierarchy && enabled)
		{
			Debug.Log("update car preview after popup");
			OnEnable();
		}
	}

	private void OnEnable()
	{
		if (ShowSelectedCar)
		{
			UpdateCar(CarManager.Instance.GetSelectedCar().prefabName, CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());
		}
	}

	public void SetFixedRotation(float rotation)
	{
		rotate = false;
		rotateValue = rotation;
	}

	private void Update()
	{
		if (carRotate != null)
		{
			if (rotate)
			{
				// 80 degrees per second, so a full turn takes 4.5 seconds at any frame rate.
				carRotate.Rotate(new Vector3(0, 80 * Time.deltaTime, 0));
			}
			else
			{
				carRotate.localRotation = Quaternion.Euler(new Vector3(0, rotateValue, 0));
			}
		}

	}

	public void UpdateCar(string carName, int skinID = 0)
	{
		InstantiateCar(carName, skinID);
	}

	public void InstantiateCar(string carName, int skinID)
	{
		// Created on first use only and reused for every later car.
		if (carRotate == null)
		{
			var handleObj = new GameObject();
			handleObj.transform.SetParent(carRoot, false);
			handleObj.transform.localPosition = Vector3.zero;
			handleObj.transform.localScale = Vector3.one;
			handleObj.transform.localRotation = Quaternion.identity;
			carRotate = handleObj.transform;
		}

		var car = CarManager.Instance.FindCar(carName);
		if (previewCar != null)
		{
			Destroy(previewCar.gameObject);
		}

		var go = Instantiate(car.gameObject);

		float cy = 0;
		float r = 0;
		// Only active tires are found; each is switched to garage mode and disabled. r and cy keep
		// the values of the last tire visited and stay 0 if there are none.
		var tires = go.GetComponentsInChildren<TireController>(false);
		foreach(var t in tires)
		{
			t.UpdateForGarage();
			r = t.tireSize;
			cy = t.transform.localPosition.y;
			t.enabled = false;
			if(highPolyTires)
			{
				t.tireModel.GetComponent<MeshFilter>().mesh = car.highPolyTire;
				t.tireModel.GetComponent<MeshRenderer>().material = tireMaterial;
			}
		}

		selectedSkin = skinID;
		
		go.transform.SetParent(carRotate, false);
		// With cy 0.3 and r 0.35 the offset is -0.3 + 0.7 - 0.57 = -0.17.
		go.transform.localPosition = new Vector3(0, -cy + r * 2 - 0.57f, 0);
		go.transform.localRotation = Quaternion.Euler(new Vector3(0, 140, 0));


		var shadowObject = new GameObject();
		var shadowRenderer = shadowObject.AddComponent<SpriteRenderer>();
		shadowRenderer.sprite = go.GetComponent<StoredCar>().shadowSprite;
		shadowRenderer.color = new Color(0, 0, 0, 0.35f);
		shadowObject.transform.SetParent(go.transform, true);
		// Cancels the tire term in the car's local space: with the same numbers the shadow sits at
		// -0.4.
		shadowObject.transform.localPosition = new Vector3(0f, -(-cy + r * 2), 0.13f);
		shadowObject.transform.localRotation = Quaternion.Euler(new Vector3(90, 0, 0));
		shadowObject.transform.localScale = new Vector3(10.5f, 10.5f, 9.5f);

		//set layers properly
		foreach(var t in go.GetComponentsInChildren<Transform>(false))
		{
			// Runs after the shadow is added, so the shadow gets the layer too.
			t.gameObject.layer = LayerHelper.playerLayer;
		}

		previewCar = go.transform;
		this.car = car;

		var skinDef = go.GetComponent<StoredCar>().GetSkin(skinID);

		// The shared atlas renderer is cleared, given this car's skin and mesh under the key
		// carPreview, then packed; a missing skin only logs an error.
		if(skinDef != null)
		{
			var skinID2 = skinDef.uniqueID;
			SkinAtlasRenderer.Instance.Clear();
			SkinAtlasRenderer.Instance.AddSkin(car.carSkin, skinDef);
			SkinAtlasRenderer.Instance.AddCar("carPreview", skinID2, go.GetComponent<StoredCar>().CarMesh.gameObject, false);
			SkinAtlasRenderer.Instance.Pack();
		}
		else
			Debug.LogError("carPreview:Skin null");
		
	}
}
