/*
 * Maps triangles of this object's MeshCollider mesh to surface type numbers. Awake sets the static
 * Shared, then fills an array indexed by triangle from the paired triangles and trackType lists,
 * leaving unlisted triangles at 0. GetTrackType reads that array, and GetTrackData indexes the
 * data container.
 */
using System.Collections.Generic;
using UnityEngine;

public class TrackProperties : MonoBehaviour
{
	public static TrackProperties Shared = null;

	public TrackType defaultTrackType;

	public TrackDataContainer trackDataContainer;

	private int[] fastAccess;

	public List<int> triangles = new List<int>();

	public List<int> trackType = new List<int>();

	public TrackType defaultRoadType = TrackType.ASPHALT;

	public void Awake()
	{
		Shared = this;
		InitFastAccess();
	}

	private void InitFastAccess()
	{
		int[] meshTriangles = GetComponent<MeshCollider>().sharedMesh.triangles;
		// The mesh triangle array holds three vertex indices per triangle, so 300 entries give 100
		// triangles.
		int triangleCount = meshTriangles.Length / 3;
		fastAccess = new int[triangleCount];
		for (int i = 0; i < fastAccess.Length; i++)
		{
			fastAccess[i] = 0;
		}
		for (int j = 0; j < this.triangles.Count; j++)
		{
			int triangleIndex = this.triangles[j];
			// Triangle indices outside the mesh are ignored. If an index is listed twice, the
			// later entry wins.
			if (triangleIndex >= 0 && triangleIndex < fastAccess.Length)
			{
				fastAccess[triangleIndex] = trackType[j];
			}
		}
	}

	public int GetTrackType(int triangle)
	{
		return fastAccess[triangle];
	}

	public TrackData GetTrackData(int t)
	{
		return trackDataContainer.trackData[t];
	}
}
