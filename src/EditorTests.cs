/*
 * On wake it logs an error and removes its own game object. Its button handler sends one fixed
 * design event.
 */
using UnityEngine;

public class EditorTests : MonoBehaviour
{
	private void Awake()
	{
		Debug.LogError("WARNING! EditorTests is enabled");
		gameObject.SetActive(false);
		Destroy(gameObject);
	}

	void Update ()
	{
		
	}

	public void UIButton()
	{
		VallaNex.Analytics.Instance.Event(VallaNex.Analytics.EventType.DESIGN, "my:test:event");
	}
}
