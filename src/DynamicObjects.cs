/*
 * Records the starting world position and rotation of each direct child in Awake, and
 * RestoreObjects puts them all back. Children added later are not tracked.
 */
using UnityEngine;
using System.Collections.Generic;

public class DynamicObjects : MonoBehaviour {

	public static DynamicObjects Instance;
	public class SavedPosition {
		public Vector3 Position;
		public Quaternion Orientation;
	}
	Dictionary<Transform, SavedPosition> RestoredObjects = new Dictionary<Transform, SavedPosition>();


	void Awake () {
		Instance = this;

		foreach (Transform child in transform) {
			RestoredObjects.Add(child, new SavedPosition() { Position = child.position, Orientation = child.rotation});
		}
	}


	public void RestoreObjects() {
		foreach (var p in RestoredObjects) {
			p.Key.position = p.Value.Position;
			p.Key.rotation = p.Value.Orientation;
		}
	}
}
