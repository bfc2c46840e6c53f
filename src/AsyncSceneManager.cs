using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.SceneManagement;

public class AsyncSceneManager : MonoBehaviour 
{
	public static System.Action<string> OnSceneLoadFinished;
	public class QueueItem
	{	
		public string sceneName;
		public ActionType type;
		public bool inProgress;
	}

	public enum ActionType {LOAD, UNLOAD}

	public static AsyncSceneManager Instance = null;
	float delayTimer = 0;
	AsyncOperation asyncOperation;
	float delayTime = 0.01f;
	string currentScene = string.Empty;
	List<QueueItem> asyncItems = new List<QueueItem>();

	public int ItemCount()
	{
		return asyncItems.Count;
	}

	public void Awake()
	{
		Instance = this;
	}

	void Start () 
	{
		
	}

	/// <summary>
	/// Processes one queue item at a time with a 0.01 s gap between items. While the first item is
	/// in progress, it stays at index 0 until its operation reports progress 1.
	/// </summary>
	void Update () 
	{
		delayTimer -= Time.deltaTime;
		if (asyncItems.Count > 0 && delayTimer <= 0)
		{
			if (!asyncItems[0].inProgress)
			{
				// A new queue item starting, start either load or unload scene coroutine
				asyncItems[0].inProgress = true;
				currentScene = asyncItems[0].sceneName;
				if (asyncItems[0].type == ActionType.LOAD)
				{
					Debug.Log("load scene:" + asyncItems[0].sceneName);

					// Started by name so the coroutine reads the current field rather than a
					// passed value.
					StartCoroutine("LoadScene");

				}
				else if (asyncItems[0].type == ActionType.UNLOAD)
				{
					Debug.Log("unload scene:" + asyncItems[0].sceneName);
					StartCoroutine("UnloadScene");
				}

			}
			else if (asyncOperation == null)
			{
				// The operation could not be started for this queue item, drop it and move on
				asyncItems.RemoveAt(0);
				delayTimer = delayTime;
			}
			else if (asyncOperation.progress >= 1)
			{
				// Async operation for the current queite item has finished, remove item from queue and check if queue is empty after that
				if(asyncItems[0].type == ActionType.LOAD && OnSceneLoadFinished != null)
				{
					OnSceneLoadFinished(asyncItems[0].sceneName);
				}

				asyncOperation.allowSceneActivation = true;
				asyncItems.RemoveAt(0);
				delayTimer = delayTime;
			}
		}
	}

	/// <summary>
	/// Appends to the end; duplicates are not merged, so the same scene queued twice is processed
	/// twice.
	/// </summary>
	public void AsyncLoad(string sceneName, ActionType type)
	{
		QueueItem item = new QueueItem();
		item.type = type;
		item.sceneName = sceneName;
		item.inProgress = false;
		asyncItems.Add(item);
	}

	IEnumerator LoadScene()
	{
		asyncOperation = SceneManager.LoadSceneAsync(currentScene, LoadSceneMode.Additive);
		if (asyncOperation == null)
			yield break;
		asyncOperation.allowSceneActivation = true;
		yield return asyncOperation;
	}

	IEnumerator UnloadScene()
	{
		asyncOperation = SceneManager.UnloadSceneAsync(currentScene);
		if (asyncOperation == null)
			yield break;
		asyncOperation.allowSceneActivation = true;
		yield return asyncOperation;
	}
}
