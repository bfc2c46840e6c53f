/*
 * Picks the server region. ClosestRegion returns the saved "savedRegion" preference, or a region
 * guessed from the system language when none is saved. Awake asks the backend's "/region"
 * endpoint, stores a differing region it returns and retries every second until it gets an "ok"
 * response.
 */
using VallaNex;
using SimpleJson;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RegionSelector : MonoBehaviour
{
	public static readonly string[] AvailableRegions = new string[] { "asia", "eu", "us" };

	public static string ClosestRegion
	{
		get
		{
			// The language fallback is evaluated on every read, even when a saved value exists.
			return PlayerPrefs.GetString("savedRegion", GetRegionFromLanguage());
		}

		private set
		{
			PlayerPrefs.SetString("savedRegion", value);
		}
	}

	void Awake()
	{
		GetRegion();
	}

	private void GetRegion()
	{
		HttpHelper.Instance.WebRequestJson(Backend.Instance.ServerUrl + "/region", null, null, HandleServerResponse);
	}

	private void HandleServerResponse(JsonObject obj)
	{
		// A reply counts only if it is non-null, has status "ok" and contains "region"; anything
		// else reschedules GetRegion after one second.
		if (obj != null &&
			obj.GetString("status", string.Empty) == "ok" &&
			obj.ContainsKey("region"))
		{
			string slaRegion = obj.GetString("region", string.Empty);
			// The preference is written only when the region actually changes.
			if (slaRegion != ClosestRegion)
			{
				Debug.Log("Fetched new region from backend: " + ClosestRegion + " -> " + slaRegion);
				ClosestRegion = slaRegion;
			}
		}
		else
		{
			Invoke("GetRegion", 1f);
		}
	}

	// Returns nearest server based on language
	public static string GetRegionFromLanguage()
	{
		// https://docs.unity3d.com/ScriptReference/SystemLanguage.html
		switch (Application.systemLanguage)
		{
			// Languages listed here map to "eu", the East and Southeast Asian group to "asia",
			// Portuguese and Spanish to "sa", and any other language, English included, to "us".
			case SystemLanguage.Afrikaans:
			case SystemLanguage.Arabic:
			case SystemLanguage.Basque:
			case SystemLanguage.Belarusian:
			case SystemLanguage.Bulgarian:
			case SystemLanguage.Catalan:
			case SystemLanguage.Czech:
			case SystemLanguage.Danish:
			case SystemLanguage.Dutch:
			case SystemLanguage.Estonian:
			case SystemLanguage.Faroese:
			case SystemLanguage.Finnish:
			case SystemLanguage.French:
			case SystemLanguage.German:
			case SystemLanguage.Greek:
			case SystemLanguage.Hebrew:
			case SystemLanguage.Hungarian:
			case SystemLanguage.Icelandic:
			case SystemLanguage.Italian:
			case SystemLanguage.Latvian:
			case SystemLanguage.Lithuanian:
			case SystemLanguage.Norwegian:
			case SystemLanguage.Polish:
			case SystemLanguage.Romanian:
			case SystemLanguage.Russian:
			case SystemLanguage.SerboCroatian:
			case SystemLanguage.Slovak:
			case SystemLanguage.Slovenian:
			case SystemLanguage.Swedish:
			case SystemLanguage.Turkish:
			case SystemLanguage.Ukrainian:
				return "eu";

			case SystemLanguage.Chinese:
			case SystemLanguage.Indonesian:
			case SystemLanguage.Japanese:
			case SystemLanguage.Korean:
			case SystemLanguage.Thai:
			case SystemLanguage.Vietnamese:
			case SystemLanguage.ChineseSimplified:
			case SystemLanguage.ChineseTraditional:
				return "asia";
			case SystemLanguage.Portuguese:
			case SystemLanguage.Spanish:
				return "sa";

			default:
				return "us";
		}
	}
}
