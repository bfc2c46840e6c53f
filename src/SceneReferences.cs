/*
 * Per-scene singleton reached through Instance. On Awake it gathers the Checkpoint components
 * under CheckpointsRoot, loads the scene's BinaryMeshTree from Resources by scene name, and builds
 * 32 spawn positions and rotations along DefaultSpline.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneReferences : MonoBehaviour
{
	public static SceneReferences Instance;

	private void Awake()
	{
		Instance = this;
		// Cleared first so a second Awake adds no duplicates; foreach over a Transform visits
		// direct children in sibling order, and children without a Checkpoint are skipped.
		Checkpoints.Clear();
		foreach(Transform child in CheckpointsRoot)
        {
			Checkpoint check = child.GetComponent<Checkpoint>();
			if(check != null)
            {
				Checkpoints.Add(check);
			}
        }
		// The asset must sit at Resources/BinaryTrees/ plus the active scene name; when it is
		// absent an error is logged and MeshTree stays null.
		string resourcePath = "BinaryTrees/" + SceneManager.GetActiveScene().name;
		MeshTree = Resources.Load<FastShadowReceiver.BinaryMeshTree>(resourcePath);
		if (MeshTree == null)
            Debug.LogError("Binary tree not found at Resources/" + resourcePath);
		GenerateSpawnPoints();
	}
	
	public Transform SpawnPoints;
	public Transform CheckpointsRoot;
	public List<Checkpoint> Checkpoints = new List<Checkpoint>();
	public List<Vector3> spawnPoints = new List<Vector3>();
	public List<Quaternion> spawnDirections = new List<Quaternion>();
	private int spawnPointCount = 32;
	/// <summary>
	/// These accessors read the SpawnPoints transform's children, not the generated spawnPoints and
	/// spawnDirections lists.
	/// </summary>
	public Vector3 GetSpawnPosition(int index)
	{
		return SpawnPoints.GetChild(index).position;
	}

	public int GetSpawnCount()
	{
		return SpawnPoints.childCount;
	}

	public Quaternion GetSpawnOrientation(int index)
	{
		return SpawnPoints.GetChild(index).rotation;
	}

	public Spline DefaultSpline;

	public Transform Splines;

	public Transform MeshTransform;
	public Transform CarShadowLight;

	public Transform NetworkZone;

	[NonSerialized]
	public FastShadowReceiver.BinaryMeshTree MeshTree;

	public Material ghostMaterial;
	public Material propMaterial;

	public Transform CameraSplines;

	/// <summary>
	/// Needs DefaultSpline.RealPoints already built, since CalculateLength sums them. Spawns come
	/// in pairs counted back from the spline's end: i / 2 is integer division, so i = 0 and 1 share
	/// a distance, and even i sit 4 units to the opposite side of odd i.
	/// </summary>
	public void GenerateSpawnPoints()
    {
		spawnPoints.Clear();
		spawnDirections.Clear();
		
		float spawnLine = 8f;
		int spawnLineCount = (int)(spawnLine / DefaultSpline.PointInterval);
		DefaultSpline.CalculateLength();
		float refStart = spawnLine / DefaultSpline.length;
		float refSuckIn = 10f / DefaultSpline.length;
		float offsetLen = 4f;
		for (int i = 0; i < spawnPointCount; i++)
		{
			// Distances are fractions of spline length: with length 400, refStart is 0.02 and
			// refSuckIn 0.025, so i = 4 gives 0.065 and t = 0.935.
			float dist = refStart * (i / 2) + refSuckIn;
			float lor = 1f;
			if (i % 2 == 0)
			{
				lor = -1f;
			}
            float t = Mathf.Clamp01(1 - dist);
			var splinePos = DefaultSpline.GetPoint(t);
            Quaternion splineDir = Quaternion.LookRotation(splinePos.dir, Vector3.up);
			Vector3 cross = Vector3.Cross(splinePos.dir, Vector3.up);
			Vector3 finalSplineWorldPos = splinePos.pos + cross * offsetLen * lor;
			spawnPoints.Add(finalSplineWorldPos);
			spawnDirections.Add(splineDir);
		}
    }

	public Color minimapColor;

	public bool autoRotateMinimap;

	public float minimapAngle;

	public Shader propShader;
}
