/*
 * Builds one tire's skid marks as quad strips in a pool of three DynamicMesh objects. Start
 * registers with the car, detaches and moves to the origin so the world-space contact points line
 * up, hooks landing and race reset, and fills the pool. Each LateUpdate, while compression is
 * below 1.2, drifting or a hard landing opens a strip. AddTireMarks appends a quad every 2 units
 * of travel, and UpdateTireMarkMesh drags the last edge under the tire. EndTireMarks fades the
 * final edge once drifting stops and the air timer runs out.
 */
using UnityEngine;

using System.Linq;
using System.Collections.Generic;

public class TireMarkGenerator : MonoBehaviour
{
	public GameObject tiremarkPrefab;

	public ArcadeCarController car;
    public TireController tire;

	private float width = 0.28f;
	private float offset = 0.1f;

    private Vector3 tireRight;

	private DynamicMesh mesh;

	/// <summary>
	/// This is compared with squared distance, so 4 means 2 units of travel between quads.
	/// </summary>
	private float distanceThreshold = 4f;
	private float velocityThreshold = 0.35f;

	// Values for generation
	private Vector3 prevPosition = Vector3.zero;
	/// <summary>
	/// Seconds of marking left after a hard landing; decreases by a fixed step each frame.
	/// </summary>
	private float airTimer;
	private bool tireMarksActive;

    /// <summary>
    /// Centre point of each edge in the current strip, used to re-widen the previous edge.
    /// </summary>
    private List<Vector3> vertexPositions = new List<Vector3>(128);

    private int poolSize = 3;
    private List<DynamicMesh> meshPool = new List<DynamicMesh>();
    private int currentPoolID = 0;
    private float alpha = 1;
	private bool carLanded;
	void Start()
    {
        car.TireMarkGenerators.Add(this);
		transform.parent = null;
		transform.position = Vector3.zero;
		car.OnLand += OnCarLanded;
		Race.OnResetGame += OnResetGame;
		
		InitPool();
    }

	public void InitPool()
	{
		for(int i = 0; i < poolSize; i++)
		{
			GameObject go = GameObject.Instantiate(tiremarkPrefab) as GameObject;
			DynamicMesh dm = go.GetComponent<DynamicMesh>();
			meshPool.Add(dm);
			go.SetActive(false);
		}
	}
    
	/// <summary>
	/// Round-robin selection, so a fourth strip clears and reuses the mesh of the first.
	/// </summary>
	public DynamicMesh GetNextMesh()
	{
		DynamicMesh ret = meshPool[currentPoolID];
        currentPoolID++;
        if(currentPoolID>=meshPool.Count)
        {
            currentPoolID = 0;
        }
		ret.Clear();
		ret.gameObject.SetActive(true);
		return ret;
	}

	private void OnResetGame()
	{
		ClearTiremarks();
		tireMarksActive = false;
	}
    
    public void Update ()
    {
		
    }

	public void OnDestroy()
	{
		car.OnLand -= OnCarLanded;
		ClearTiremarks();
        Race.OnResetGame -= OnResetGame;
	}

    public void SetAlpha(float a)
    {
        this.alpha = a;
    }

	/// <summary>
	/// Null checks cover pooled objects that are already destroyed. A null mesh makes EndTireMarks
	/// skip its fade.
	/// </summary>
	void ClearTiremarks()
	{
        for(int i = 0; i < meshPool.Count; i++)
        {
            if(meshPool[i] != null)
            {
			    meshPool[i].gameObject.SetActive(false);
            }
        }
        
		mesh = null;
	}

	/// <summary>
	/// The first edge gets alpha 0 because addQuad is false, so the strip fades in from its start.
	/// </summary>
	public void StartTireMarks()
	{
		mesh = GetNextMesh();
		tireMarksActive = true;
		AddLinePosition(tire.contact.point + tire.contact.normal * offset);
		carLanded = false;
	}
	
	public void CreateStart()
	{
	}
    
	/// <summary>
	/// Each edge adds two vertices offset by ±tireRight (tire right × 0.28). With addQuad, two
	/// triangles join the previous edge to the new one; at 6 vertices they are (2,3,4) and (3,4,5).
	/// </summary>
	public void AddLinePosition(Vector3 pos, bool addQuad = false)
    {
        vertexPositions.Add(pos);
        mesh.vertices.Add(pos - tireRight);
        mesh.vertices.Add(pos + tireRight);
        mesh.verticesDirty = true;

        Color c2 = tire.GetTrackData().tireMarkColor;
        c2.a *= alpha;
        if(!addQuad)
        {
            c2.a = 0;
        }
        mesh.colors.Add(c2);
        mesh.colors.Add(c2);
        mesh.colorsDirty = true;

        if(addQuad)
        {
            int vertLen = mesh.vertices.Count;

            // ******************
            // First Triangle
            // 0 1
            // 2 3
            // 2 1
            mesh.indices.Add(vertLen - 4);
            mesh.indices.Add(vertLen - 3);
            mesh.indices.Add(vertLen - 2);

            // Second Triangle
            // 0 1 
            // 2 3
            // 1 3
            mesh.indices.Add(vertLen - 3);
            mesh.indices.Add(vertLen - 2);
            mesh.indices.Add(vertLen - 1);
            mesh.trianglesDirty = true;
            
            // Once three edges exist, the previous edge is rebuilt across the travel direction
            // (edge vertex vertLen-5 to vertLen-1, crossed with up), centred on its stored
            // position.
            if(mesh.vertices.Count>=6)
            {
                Vector3 widthVector2 = Vector3.Cross((mesh.vertices[vertLen - 1] - mesh.vertices[vertLen - 5]).normalized, Vector3.up) * width;
                
                mesh.vertices[vertLen - 3] = vertexPositions[vertexPositions.Count-2] - widthVector2;
                mesh.vertices[vertLen - 4] = vertexPositions[vertexPositions.Count-2] + widthVector2;
            }
        }
	}

    /// <summary>
    /// Moves only the newest edge; it needs at least one edge, which StartTireMarks guarantees.
    /// </summary>
    public void UpdateLinePosition(Vector3 pos)
    {
        int numVertices = mesh.vertices.Count;

        mesh.vertices[numVertices-2] = pos - tireRight;
        mesh.vertices[numVertices-1] = pos + tireRight;
        mesh.verticesDirty = true;
    }

	/// <summary>
	/// Zeroes alpha on the final edge so the strip fades out, and drops the centre history.
	/// </summary>
	public void EndTireMarks()
	{
		if(mesh != null && tireMarksActive)
		{
            int numColorVertices = mesh.colors.Count;

            Color xx = mesh.colors[numColorVertices - 2];
            xx.a = 0f;

            // hide old
            mesh.colors[numColorVertices - 2] = xx;
			mesh.colors[numColorVertices - 1] = xx;
            mesh.colorsDirty = true;
            vertexPositions.Clear();
		}
		tireMarksActive = false;
	}

    
    public void AddTireMarks()
    {
        Vector3 tirePosition = tire.contact.point;
        if ((prevPosition - tirePosition).sqrMagnitude >= distanceThreshold)
        {
            AddLinePosition(tirePosition + tire.contact.normal * offset, true);
            prevPosition = tirePosition;
        }
    }

    /// <summary>
    /// The last edge follows the tire model, 0.35 units below it along the car's up axis.
    /// </summary>
    public void UpdateTireMarkMesh()
    {
        if(tire.GetCompression()<1.2f)
        {
            UpdateLinePosition(tire.tireModel.transform.position - car.transformUp*0.35f);
        }
		
    }

    /// <summary>
    /// Landing time × 0.4, clamped to 0.5; for example a landing time of 1 gives 0.4, which is
    /// above 0.2, so marks start on landing.
    /// </summary>
    public void OnCarLanded(float time)
    {
        airTimer = Mathf.Clamp(time * 0.4f, 0f, 0.5f);

        if(airTimer>0.2f)
        {
            carLanded = true;
        }
    }

    void LateUpdate()
    {
        // Ghost cars that are off screen stop marking.
        if(tire == null || (car.IsGhost() && !car.IsVisible()))
        {
            EndTireMarks();
            return;
        }
        tireRight = tire.transform.right*width;

        // A fixed 0.0167 per frame regardless of frame rate, so 0.4 lasts about 24 frames.
        airTimer -= 0.0167f;
        
        float comp = tire.GetCompression();

        // Compression below 1.2 counts as contact; above it, the strip ends.
        if(comp<1.2f)
        {
            if(tireMarksActive)
            {
                if( car.IsDrifting() || airTimer>0f)
                {
                    AddTireMarks();
                }
            }
            else
            {
                if(car.IsDrifting() || carLanded)
                {
                     StartTireMarks();
                }
            }
        }
        else
        {
            EndTireMarks();
        }


        if(tireMarksActive)
        {
            if( car.IsDrifting())
            {
                UpdateTireMarkMesh();
            }
            if(!car.IsDrifting() && airTimer<=0f)
            {
                EndTireMarks();
            }
        }
	}
}
