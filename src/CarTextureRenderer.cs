/*
 * On start, looks up the stored car for car_id and its skin for skin_id, then clears and repacks
 * the shared skin atlas with only that skin on the assigned mesh; a missing skin only logs an
 * error.
 */
using UnityEngine;
using UnityEngine.UI;

public class CarTextureRenderer : MonoBehaviour
{
	public int car_id;
	public int skin_id;
	public GameObject mesh;

	void Start ()
	{
		UpdateSkin();
	}
	
	void Update ()
	{
	}

	void UpdateSkin()
	{
		int carType = car_id;
		StoredCar car = CarManager.Instance.GetCar(carType);
		CarSkinDef skin = car.GetSkin(skin_id);
		if (skin != null)
		{
			string uniqueId = skin.uniqueID;
			SkinAtlasRenderer.Instance.Clear();
			SkinAtlasRenderer.Instance.AddSkin(car.carSkin, skin);
			SkinAtlasRenderer.Instance.AddCar("carTest", uniqueId, mesh, false);
			SkinAtlasRenderer.Instance.Pack();
		}
		else
		{
			Debug.LogError("carTextureRenderer:Skin null!");
		}
	}
}
