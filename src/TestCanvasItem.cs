/*
 * Holds the JSON record for one list entry so that click handlers can read it.
 */
using UnityEngine;
using SimpleJson;

public class TestCanvasItem : MonoBehaviour
{
	public JsonObject userData;
}
