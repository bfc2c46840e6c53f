/*
 * Caches layer indices looked up by name into static fields when a LayerHelper wakes, and builds
 * layer masks from indices.
 */
using UnityEngine;

public class LayerHelper : MonoBehaviour
{
	public static int playerLayer;
	public static int ghostLayer;
	public static int groundLayer;
	public static int groundMeshLayer;
	public static int dynamicObjectsLayer;

	public void Awake()
	{
		Init();
	}

	public void Init()
	{
		playerLayer = LayerMask.NameToLayer("Players");
		ghostLayer = LayerMask.NameToLayer("Ghost");
		groundLayer = LayerMask.NameToLayer("Ground");
		groundMeshLayer = LayerMask.NameToLayer("GroundMesh");
		dynamicObjectsLayer = LayerMask.NameToLayer("DynamicObjects");
	}

	public static LayerMask GetMask(int layer)
	{
		// Sets bit n for layer n, so layer 8 gives the mask value 256.
		return 1 << layer;
	}

	public static LayerMask GetMask(int layer1, int layer2)
	{
		// Combines two layer bits. Layers 8 and 9 give 768.
		return (1 << layer1) | (1 << layer2);
	}
}
