/*
 * Presses a random active, interactable button at random intervals. The first press comes after 2
 * seconds, and each later wait is drawn from 1 to 3 seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MenuStressTestHelper : MonoBehaviour
{
	private float waitTimer = 0;
	private float waitTime = 2;

	void Start ()
	{
	}

	void Update ()
	{
		waitTimer += Time.deltaTime;
		if (waitTimer >= waitTime)
		{
			waitTimer = 0;
			waitTime = Random.Range(1f, 3);

			// Buttons are gathered anew on each press, so menus opened by the last press are
			// included.
			var buttons = GameObject.FindObjectsOfType<Button>();
			var activeButtons = new List<Button>();
			foreach(var btn in buttons)
			{
				if (btn.gameObject.activeInHierarchy && btn.IsInteractable())
					activeButtons.Add(btn);
			}

			// The integer range excludes its maximum, so with no buttons the index is 0 and the
			// guard skips the press.
			int btnIndex = Random.Range(0, activeButtons.Count);
			if (btnIndex < activeButtons.Count)
			{
				if (activeButtons[btnIndex].onClick != null) activeButtons[btnIndex].onClick.Invoke();
				Debug.Log("pressed: " + activeButtons[btnIndex].gameObject.name);
			}
		}
	}
}
