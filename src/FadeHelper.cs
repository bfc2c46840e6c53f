/*
 * On Awake, starts a one-second linear fade on this object's Image through the inherited action
 * handler.
 */
using UnityEngine;
using VallaNex;
using UnityEngine.UI;

public class FadeHelper : ActionBehaviour {
	
	// Use this for initialization
	void Awake () {
		Image img = GetComponent<Image>();
		actionHandler.FadeTo(img.gameObject, 1.0f, 0.0f, 1.0f, Easing.EasingType.LINEAR);
	}
}
