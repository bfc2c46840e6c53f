using UnityEngine;

/// <summary>
/// Base for behaviours that animate through an ActionHandler on their own object.
/// </summary>
public class ActionBehaviour : MonoBehaviour {
	private VallaNex.ActionHandler cachedActionHandler;

	/// <summary>
	/// Finds or adds the handler on first use, so subclasses need no Awake of their own for it.
	/// </summary>
	public VallaNex.ActionHandler actionHandler {
		get {
			if (cachedActionHandler == null) {
				cachedActionHandler = GetComponent<VallaNex.ActionHandler>();
			}
			if (cachedActionHandler == null) {
				cachedActionHandler = gameObject.AddComponent<VallaNex.ActionHandler>();
			}
			return cachedActionHandler;
		}
	}
}
