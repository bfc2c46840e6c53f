/*
 * Keeps one persistent object across scene loads and destroys duplicates at once. While no
 * GameManager exists, it times application pauses, and a resume after at least 30 seconds flags a
 * backend economy refresh that Update runs on the next frame.
 */
using VallaNex;
using UnityEngine;

public class Singleton : ActionBehaviour
{
	/// <summary>
	/// Scene names read elsewhere, e.g. Race loads mainmenuScene after a disconnect.
	/// </summary>
	public static string mainmenuScene = "mainmenuNew";
	public static string splashScene = "splash";
	public static string initScene = "init";

	public static Singleton Instance;
	private bool reloadEconomy;
	private float pauseTime;
	private bool wasPaused;

	private void Awake()
	{
		if (Instance == null)
		{
			Instance = this;
			DontDestroyOnLoad(gameObject);
		}
		else if (Instance != this)
		{
			Debug.Log("Singletons gameobject already exists, destroying this one");
			DestroyImmediate(gameObject);
		}
	}

	private void Update()
	{
		if (reloadEconomy)
		{
			// Cleared before the request, so each flagged resume triggers only one refresh.
			reloadEconomy = false;
			Backend.Instance.Refresh(result =>
			{
				if (!result.success)
				{
					Debug.LogError("economy refresh error");
				}
			});
		}
	}


	void OnApplicationPause(bool pauseStatus)
	{
		// Pauses are only tracked while no GameManager exists.
		if (GameManager.Instance == null)
		{
			if (pauseStatus)
			{
				wasPaused = true;
				pauseTime = Time.realtimeSinceStartup;
			}
			else if (wasPaused)
			{
				float duration = Time.realtimeSinceStartup - pauseTime;
				Debug.Log("Resumed after " + duration.ToString("0.00") + " secs");
				// E.g. a 45-second pause triggers a refresh; a 10-second one clears the flag.
				if (duration >= 30)
				{
					reloadEconomy = true;
				}
				else
				{
					reloadEconomy = false;
				}
				wasPaused = false;
			}
		}
	}
}
