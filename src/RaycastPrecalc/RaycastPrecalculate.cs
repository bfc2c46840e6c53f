/*
 * Builds, from this object's MeshCollider mesh in world space, a triangle table and a uniform XZ
 * grid, then tests line segments against them without the physics engine. Precalculate fills
 * triangleData (normal, box, plane offset, scaled edge planes, neighbours). It also fills
 * gridData, where each cell lists the triangles near it and notes whether a TrackProperty collider
 * overlaps it. RaycastFast tries a cached triangle, then its neighbours, then the grid cell under
 * the segment's start. Queries share scratch fields, so calls must not overlap. TrackProperty
 * keeps a static registry of its live instances.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace RaycastPrecalc
{
    public class RaycastPrecalculate : MonoBehaviour 
    {   
        /// <summary>
        /// Set by Awake; the last component to wake wins.
        /// </summary>
        public static RaycastPrecalculate Instance = null;

		private MeshCollider meshCollider;

		[SerializeField]
		public TriangleList[] gridData;

		private List<Triangle> allTriangles;
		public Triangle[] triangleData;

		/// <summary>
		/// Cell counts along X and Z. Precalculate divides the mesh bounds by these counts.
		/// </summary>
		public int gridWidth = 6;
		public int gridHeight = 6;

		public int visualizeX;
		public int visualizeY;

		/// <summary>
		/// The grid origin (mesh bounds minimum in X and Z) and the cell size, written by
		/// Precalculate and used to map a position to a cell.
		/// </summary>
		[SerializeField][HideInInspector]
		private float startX;
		[SerializeField][HideInInspector]
		private float startZ;
		[SerializeField][HideInInspector]
		private float rectWidth;
		[SerializeField][HideInInspector]
		private float rectHeight;

		/// <summary>
		/// Padding added to each cell when gathering triangles. A segment longer than this may
		/// cross triangles that its start cell does not list.
		/// </summary>
		public float maxRayLength = 2f;

        [SerializeField]
        private HitInfo tempInfo;
        private Vector3 tempNormal;
        private float tempX;
        private float tempY;
        private float tempZ;

        public static int firstCacheCount;
        public static int secondaryCacheCount;
        public static int gridCheckCount;

        public void Awake()
		{   
            Instance = this;
			
            // The ground layer is only assigned when precalculated triangle data exists.
            if (triangleData.Length > 0)
                gameObject.layer = LayerHelper.groundMeshLayer;

            ClearTriangleCache();
			TireController.tireIDCounter = 0;
		}

        private void Start()
        {
        }

        private void Update()
        {
        }

        public void Precalculate () {
			if (allTriangles != null)
				allTriangles.Clear ();

			gridData = new TriangleList[0];
			triangleData = new Triangle[0];

            // Needs a MeshCollider on this object whose sharedMesh holds at least one vertex.
            meshCollider = GetComponent<MeshCollider>();

			Mesh mesh = meshCollider.sharedMesh;
			Vector3[] verts = mesh.vertices;
			int[] indices = mesh.triangles;

			Matrix4x4 m = transform.localToWorldMatrix;

			// Vertices are moved to world space, so the tables only match the ground while this
			// transform stays where it was when Precalculate ran.
			for (int i=0;i<verts.Length;i++) {
				verts[i] = m.MultiplyPoint (verts[i]);
			}

			MyRect rect;
			rect = new MyRect ();
			rect.Init (new Vector3(verts[0].x, verts[0].y, verts[0].z));
			for (int i=1;i<verts.Length;i++)
				rect.Encapsulate (new Vector3(verts[i].x, verts[i].y, verts[i].z));

			allTriangles = new List<Triangle> ();

			for (int i=0;i<indices.Length;i+=3) {
				Triangle tri = new Triangle ();
				// index is the triangle's position in the mesh index buffer, which is also its
				// slot in triangleData.
				tri.index = i/3;
				var point1 = verts[indices[i+0]];
				var point2 = verts[indices[i+1]];
				var point3 = verts[indices[i+2]];

			    Vector3 u = (point2 - point1);
				Vector3 v = (point3 - point1);
			    // Winding order decides which side the normal faces, and RaycastFast only reports
			    // hits entering from that side.
			    tri.normal = Vector3.Cross(u, v).normalized;

				tri.rect = new MyRect ();
				tri.rect.Init (new Vector3(point1.x, point1.y, point1.z));
				tri.rect.Encapsulate (new Vector3(point2.x, point2.y, point2.z));
				tri.rect.Encapsulate (new Vector3(point3.x, point3.y, point3.z));

                var planeABC = new MyPlane(tri.normal, point1 );
                // RaycastFast uses dot(p, normal) - pDistance as the signed distance of p from
                // this triangle's plane.
                tri.pDistance = planeABC.distance;

                tri.edgePlaneBC = new MyPlane(Vector3.Cross(tri.normal, point3 - point2), point2);
                tri.edgePlaneCA = new MyPlane(Vector3.Cross(tri.normal, point1 - point3), point3);

				// Each edge plane is scaled by the reciprocal of its value at the opposite vertex,
				// so that vertex reads 1 while the edge the plane is built on reads 0. In
				// RaycastFast, u and v therefore act as barycentric weights of point1 and point2,
				// and 1 - u - v as the weight of point3.
				float localDot1 = 1.0f / (Vector3.Dot(point1, tri.edgePlaneBC.normal) - tri.edgePlaneBC.distance);
				float localDot2 = 1.0f / (Vector3.Dot(point2, tri.edgePlaneCA.normal) - tri.edgePlaneCA.distance);

				tri.edgePlaneBC.distance *= localDot1;
				tri.edgePlaneCA.distance *= localDot2;

				// The scaled offsets are copied into plain float fields that RaycastFast reads.
				tri.edgePlaneBCDistance = tri.edgePlaneBC.distance;
				tri.edgePlaneCADistance = tri.edgePlaneCA.distance;

                tri.edgePlaneBC.normal *= localDot1;
				tri.edgePlaneCA.normal *= localDot2;

				// Compares against every triangle, so the cost grows with the square of the
				// triangle count. A triangle counts as a neighbour when at least two of its
				// corners lie within 0.01 of this triangle's corners. The triangle itself always
				// qualifies, with three.
				for (int triangle=0;triangle<indices.Length;triangle+=3) {
					int sharedCount = 0;
					float threshold = 0.01f;
					for (int j=0;j<3;j++) {
						if (Vector3.Distance(verts [indices [triangle + j]], point1) < threshold ||
							Vector3.Distance (verts [indices [triangle + j]], point2) < threshold ||
							Vector3.Distance (verts [indices [triangle + j]], point3) < threshold) {

							sharedCount++;
						}
					}
					if (sharedCount >= 2) {
						tri.connectedTriangles.Add (triangle / 3);
					}

				}

				allTriangles.Add (tri);
			}

            // Every TrackProperty in the scene must have a Collider. Its world bounds become a box
            // that is tested against the cells.
            TrackProperty[] trackProperties = FindObjectsOfType<TrackProperty>();

            List<MyRect> propertyBounds = new List<MyRect>();
            for (int i=0;i<trackProperties.Length;i++)
            {
                Bounds bounds = trackProperties[i].GetComponent<Collider>().bounds;

                MyRect myRect = new MyRect();
                myRect.Init(new Vector3(bounds.min.x, bounds.min.y, bounds.min.z));
                myRect.Encapsulate(new Vector3(bounds.max.x, bounds.max.y, bounds.max.z));

                // A box that is flat in x or y is only logged; it is still added.
                if (Mathf.Abs(myRect.GetSize().x) < 0.001f || Mathf.Abs(myRect.GetSize().y) < 0.001f)
                {
                    Debug.LogError("property bounds null");
                }

                propertyBounds.Add(myRect);
            }

            Debug.Log("processes triangles: " + allTriangles.Count);
			triangleData = allTriangles.ToArray ();

			// Cell size is the mesh bounds divided by the counts. For example, bounds of 600 by
			// 300 in XZ on a 6x6 grid give cells 100 by 50.
			gridData = new TriangleList[gridWidth * gridHeight];
			startX = rect.GetPosition().x; 
			startZ = rect.GetPosition().z;
			rectWidth = rect.GetSize().x / gridWidth;
			rectHeight = rect.GetSize().z / gridHeight;

			int min = int.MaxValue;
			int max = int.MinValue;
            int triIndex = 0;
            int total = 0;
            int maxIndex = 0;
            int HasPropertyCount = 0;
			for (int x=0;x<gridWidth;x++) {
				for (int y=0;y<gridHeight;y++) {
					gridData [y * gridWidth + x] = new TriangleList();
					List<int> list = new List<int> ();
					float triangleStartX = x * rectWidth;
					float triangleStartZ = y * rectHeight;
					MyRect gridRect = new MyRect ();
					// Each cell's test box is widened by maxRayLength on all four XZ sides and
					// spans the mesh's full height. A triangle can therefore be listed in several
					// cells.
					gridRect.Init (new Vector3 (startX + triangleStartX - maxRayLength, rect.position.y, startZ + triangleStartZ - maxRayLength));
					gridRect.Encapsulate (new Vector3(startX + triangleStartX, 0, startZ + triangleStartZ) + new Vector3 (rectWidth + maxRayLength, rect.positionMax.y, rectHeight + maxRayLength));

					triIndex = 0;
					for (int i=0;i<allTriangles.Count;i++) {
						MyRect tri = new MyRect();
						Triangle tri2 = allTriangles [i];
						int index = tri2.index*3;
						var point1 = verts[indices[index+0]];
						var point2 = verts[indices[index+1]];
						var point3 = verts[indices[index+2]];
						tri.Init (new Vector3(point1.x, point1.y, point1.z));
						tri.Encapsulate (new Vector3(point2.x, point2.y, point2.z));
						tri.Encapsulate (new Vector3(point3.x, point3.y, point3.z));

						if (gridRect.Intersect (tri)) {
							list.Add (i);
                            triIndex++;
                            total++;
						}
					}

                    // One overlapping property box is enough to flag the cell.
                    foreach (var bounds in propertyBounds)
                    {
                        if (gridRect.Intersect(bounds))
                        {
                            gridData[y * gridWidth + x].hasTrackProperty = true;
                            HasPropertyCount++;
                            break;
                        }
                    }

                    if (triIndex < min)
                        min = triIndex;
						
                    if (triIndex > max)
                    {
                        max = triIndex;
                        maxIndex = y * gridWidth + x;
                    }

					gridData [y * gridWidth + x].triangles = list.ToArray();
				}
			}
			Debug.Log ("total triangles added to cells: " + total);
			Debug.Log ("min: " + min);
			Debug.Log ("max: " + max);
			// Integer division, so the average is rounded down.
			Debug.Log ("avg: " + total / (gridWidth*gridHeight));
            Debug.Log("cells with property: " + HasPropertyCount);
		}

        /// <summary>
        /// -1 matches the negative cache value for which RaycastFast skips the cached-triangle
        /// path.
        /// </summary>
        public void ClearTriangleCache()
        {
            for (int i = 0; i < triangleCache.Length; i++)
            {
                triangleCache[i] = -1;
            }
        }

        private Vector3[] GetColliderVertexPositions(GameObject obj)
        {
            // Reads the collider's bounds extents with the rotation temporarily set to identity.
            // It then maps the eight ±extents corners (the first four at +y, the last four at -y)
            // through the localToWorld matrix captured before the reset, so the original rotation
            // still applies. The corners are placed around the object's origin, not the bounds
            // centre.
            var vertices = new Vector3[8];
            var localToWorld = obj.transform.localToWorldMatrix;
            var temp = obj.transform.rotation;
            obj.transform.rotation = Quaternion.identity;
            var extents = obj.GetComponent<Collider>().bounds.extents;
            vertices[0] = localToWorld.MultiplyPoint3x4(extents);
            vertices[1] = localToWorld.MultiplyPoint3x4(new Vector3(-extents.x, extents.y, extents.z));
            vertices[2] = localToWorld.MultiplyPoint3x4(new Vector3(extents.x, extents.y, -extents.z));
            vertices[3] = localToWorld.MultiplyPoint3x4(new Vector3(-extents.x, extents.y, -extents.z));
            vertices[4] = localToWorld.MultiplyPoint3x4(new Vector3(extents.x, -extents.y, extents.z));
            vertices[5] = localToWorld.MultiplyPoint3x4(new Vector3(-extents.x, -extents.y, extents.z));
            vertices[6] = localToWorld.MultiplyPoint3x4(new Vector3(extents.x, -extents.y, -extents.z));
            vertices[7] = localToWorld.MultiplyPoint3x4(-extents);
            obj.transform.rotation = temp;
            return vertices;
        }

        public bool HasProperty(Vector3 position)
        {
            // The cast truncates toward zero, so a position less than one cell before startX or
            // startZ still maps to index 0. Any other position outside the grid returns false.
            int gridX = (int)((position.x - startX) / rectWidth);
            int gridY = (int)((position.z - startZ) / rectHeight);

            if (gridX < 0 || gridY < 0 || gridY >= gridHeight || gridX >= gridWidth)
                return false;

            return gridData[gridY * gridWidth + gridX].hasTrackProperty;
        }

		/// <summary>
		/// Scratch state shared by every RaycastFast call: the bounding box of the current segment.
		/// </summary>
		float rayPosX;
		float rayPosY;
		float rayPosZ;
		float rayMaxX;
		float rayMaxY;
		float rayMaxZ;
		MyRect rayRect = new MyRect();
		MyRect triRect;

        /// <summary>
        /// 64 slots, reset to -1 by ClearTriangleCache.
        /// </summary>
        short[] triangleCache = new short[64];

        float rayX;
        float rayY;
        float rayZ;
        float rayEndX;
        float rayEndY;
        float rayEndZ;
        float rayDiffX;
        float rayDiffY;
        float rayDiffZ;
        float distp;
        float distq;
        float denom;
        float u;
        float v;

        Vector3 normal;

		public bool RaycastFast(int cache, Vector3 start, Vector3 end, out HitInfo hitInfo)
		{
			// The result starts from tempInfo with distance set to float.MaxValue. On a hit,
			// distance holds t, the fraction of the way from start to end, not a world length.
			hitInfo = tempInfo;
			Triangle triangle;
			float t = 0;
			hitInfo.distance = float.MaxValue;

            rayX = start.x;
            rayY = start.y;
            rayZ = start.z;

            rayEndX = end.x;
            rayEndY = end.y;
            rayEndZ = end.z;

            // The segment's direction; a hit point is start + t * (end - start).
            rayDiffX = rayEndX - rayX;
            rayDiffY = rayEndY - rayY;
            rayDiffZ = rayEndZ - rayZ;

			// cache is an index into triangleData and must be below triangleData.Length; a
			// negative value goes straight to the grid.
			if(cache >= 0)
			{
				triangle = triangleData[cache];
				// A one-pass loop, so each continue drops through to the neighbour search.
				for (int i = 0; i < 1; i++) //loop just for break
                {
                    tempNormal = triangle.normal;
					// A hit needs start on the normal's side (distp >= 0) and end strictly behind
					// it (distq < 0). Segments crossing from the back, or lying in the plane,
					// miss.
					distp = rayX * tempNormal.x + rayY * tempNormal.y + rayZ * tempNormal.z - triangle.pDistance;
					//interpolation rule
					if (distp < 0f)
					{
						continue;
					}
					//interpolation rule
					distq = rayEndX * tempNormal.x + rayEndY * tempNormal.y + rayEndZ * tempNormal.z - triangle.pDistance;
					if (distq >= 0f)
					{
						continue;
					}
					//triangle normal vs ray direction
					denom = distp - distq;

					// t is where the signed distance reaches zero. For example, distp 0.3 and
					// distq -0.9 give denom 1.2 and t 0.25.
					t = distp / denom;
					tempX = rayX + t * rayDiffX;
					tempY = rayY + t * rayDiffY;
					tempZ = rayZ + t * rayDiffZ;

                    tempNormal = triangle.edgePlaneBC.normal;
                    u = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneBCDistance;
					// Rejects when the weight of point1 falls outside 0..1.
					if (u < 0f || u > 1f)
					{
						continue;
					}

                    tempNormal = triangle.edgePlaneCA.normal;
                    v = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneCADistance;
					// v and 1 - u - v must also be non-negative for the point to lie inside the
					// triangle.
					if (v < 0f || 1f - u - v < 0f)
					{
						continue;
					}


					hitInfo.triangleID = triangle.index;
					hitInfo.normal = triangle.normal;
                    hitInfo.point.x = tempX;
                    hitInfo.point.y = tempY;
                    hitInfo.point.z = tempZ;
					hitInfo.distance = t;

					return true;
				}

                //RAYCAST WITH ONLY THE CONNECTED TRIANGLES
				rayRect.Init (start);
				rayRect.Encapsulate (end);

                rayPosX = rayRect.position.x;
                rayPosY = rayRect.position.y;
                rayPosZ = rayRect.position.z;
                    
                rayMaxX = rayRect.positionMax.x;
                rayMaxY = rayRect.positionMax.y;
                rayMaxZ = rayRect.positionMax.z;

                // The neighbours include the cached triangle itself, which is tested again. The
                // first neighbour hit is returned, not the nearest one.
                var connectedTriangles = triangle.connectedTriangles;
				for (int i=0;i < connectedTriangles.Count;i++)
				{
					var index = connectedTriangles [i];
					
					triangle = triangleData [index];
                    triRect = triangle.rect;
                    tempNormal = triangle.normal;

					// A cheap reject when the triangle's box and the segment's box do not overlap
					// on some axis.
					if (triRect.position.x > rayMaxX || triRect.positionMax.x < rayPosX || 
					    triRect.positionMax.z < rayPosZ || triRect.position.z > rayMaxZ ||
					    triRect.positionMax.y < rayPosY || triRect.position.y > rayMaxY)
						continue;

                    distp = rayX * tempNormal.x + rayY * tempNormal.y + rayZ * tempNormal.z - triangle.pDistance;
					//interpolation rule
					if (distp < 0f)
					{
						continue;
					}
					//interpolation rule
					distq = rayEndX * tempNormal.x + rayEndY * tempNormal.y + rayEndZ * tempNormal.z - triangle.pDistance;
					if (distq >= 0f)
					{
						continue;
					}
					//triangle normal vs ray direction
					denom = distp - distq;

					t = distp / denom;
                    tempX = rayX + t * rayDiffX;
                    tempY = rayY + t * rayDiffY;
                    tempZ = rayZ + t * rayDiffZ;

                    tempNormal = triangle.edgePlaneBC.normal;
                    u = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneBCDistance;
					if (u < 0f || u > 1f)
					{
						continue;
					}

                    tempNormal = triangle.edgePlaneCA.normal;
                    v = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneCADistance;
					if (v < 0f || 1f - u - v < 0f)
					{
						continue;
					}

					hitInfo.triangleID = triangle.index;
					hitInfo.normal = triangle.normal;
                    hitInfo.point.x = tempX;
                    hitInfo.point.y = tempY;
                    hitInfo.point.z = tempZ;
					hitInfo.distance = t;

                    return true;
				}
			}
			else
			{
				// Without a cache, the segment box is built here, the same way as on the neighbour
				// path.
				rayRect.Init (start);
				rayRect.Encapsulate (end);

                rayPosX = rayRect.position.x;
                rayPosY = rayRect.position.y;
                rayPosZ = rayRect.position.z;

                rayMaxX = rayRect.positionMax.x;
                rayMaxY = rayRect.positionMax.y;
                rayMaxZ = rayRect.positionMax.z;
			}
            
			// The cell is chosen from the start point only. The maxRayLength padding is what lets
			// that cell list triangles the segment reaches in nearby cells.
			int gridX = (int)((rayX - startX) / rectWidth);
			int gridY = (int)((rayZ - startZ) / rectHeight);
			
			// A start outside the grid reports no hit, even when a cached triangle was given and
			// missed.
			if (gridX < 0 || gridY < 0 || gridY >= gridHeight || gridX >= gridWidth)
				return false;

			var curTriangles = gridData[gridY * gridWidth + gridX].triangles;

			bool found = false;
			// Unlike the cache paths, every triangle in the cell is tested and the smallest t is
			// kept.
			for (int i = 0; i < curTriangles.Length; i++)
			{
				
				triangle = triangleData[curTriangles [i]];
                
				triRect = triangle.rect;
                tempNormal = triangle.normal;

				if (triRect.position.x > rayMaxX || triRect.positionMax.x < rayPosX || 
				    triRect.positionMax.z < rayPosZ || triRect.position.z > rayMaxZ ||
				    triRect.positionMax.y < rayPosY || triRect.position.y > rayMaxY)
					continue;

                distp = rayX * tempNormal.x + rayY * tempNormal.y + rayZ * tempNormal.z - triangle.pDistance;
                //interpolation rule
                if (distp < 0f)
                {
                    continue;
                }

                distq = rayEndX * tempNormal.x + rayEndY * tempNormal.y + rayEndZ * tempNormal.z - triangle.pDistance;
                if (distq >= 0f)
                {
                    continue;
                }

                denom = distp - distq;

                t = distp / denom;
                tempX = rayX + t * rayDiffX;
                tempY = rayY + t * rayDiffY;
                tempZ = rayZ + t * rayDiffZ;

                tempNormal = triangle.edgePlaneBC.normal;
                u = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneBCDistance;

                if (u < 0f || u > 1f)
                {
                    continue;
                }

                tempNormal = triangle.edgePlaneCA.normal;
                v = tempX * tempNormal.x + tempY * tempNormal.y + tempZ * tempNormal.z - triangle.edgePlaneCADistance;
                if (v < 0f || 1f - u - v < 0f)
                {
                    continue;
                }

                if (t < hitInfo.distance)
				{
					
					hitInfo.triangleID = triangle.index;
                    hitInfo.normal = triangle.normal;
                    hitInfo.point.x = tempX;
                    hitInfo.point.y = tempY;
                    hitInfo.point.z = tempZ;
					hitInfo.distance = t;

                    found = true;
				}
			}
			return found;
		}

    }
}

public class TrackProperty : MonoBehaviour
{

    /// <summary>
    /// Live TrackProperty components keyed by their GameObject. Being static, the dictionary is
    /// shared by every scene.
    /// </summary>
    public static Dictionary<GameObject, TrackProperty> All = new Dictionary<GameObject, TrackProperty>();

    public TrackType type;

    private void Awake()
    {
        // Indexer assignment, so a second TrackProperty on the same GameObject replaces the first
        // entry.
        All[gameObject] = this;
    }

    private void OnDestroy()
    {
        // Removing the entry on destroy keeps destroyed objects out of the registry.
        All.Remove(gameObject);
    }
}
