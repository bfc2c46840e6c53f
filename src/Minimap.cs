/*
 * Draws the race-track minimap as a line that follows the player. Init flattens the spline into
 * rows of vertices in the XY plane. Each LateUpdate eases t toward the player's (or ghost's) road
 * position and sets the window start 0.15 behind it. GenerateMesh then samples 40 mid vertices
 * from that window into minimapLine and shifts the rect so PlayerIcon sits at the parent's origin.
 * Pause and race events show or hide the object, and the "minimap" setting can disable it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
	public static Minimap Instance;
	public Transform PlayerIcon;
	public CanvasGroup canvasGroup;
	public Spline spline;
	public LineRenderer minimapLine;

	[SerializeField, HideInInspector] private List<Vector3> leftVertices = new List<Vector3>();
	[SerializeField, HideInInspector] private List<Vector3> rightVertices = new List<Vector3>();
	[SerializeField, HideInInspector] private List<Vector3> midVertices = new List<Vector3>();
	
	[Range(0,1)]
	public float start = 0f;
	/// <summary>
	/// Smoothed road position in 0..1 of the tracked car. It is reset to 0 when the game resets.
	/// </summary>
	private float t = 0;
	
	private MeshFilter meshFilter;
	
	private bool CalculateRotation = true;
	
	private RectTransform rect;

	private Color color = Color.white;
	[Range(0, 1)]
	public float scale = 0.2f;
	[Range(1, 20)]
	public int step = 10;


	[Range(0, 1)]
	public float length = 0.3f;
	public float width = 10f;
	[Range(0, 1)]
	public float baseAlpha = 0.8f;
	private bool useMinimap = true;

	public float end
	{
		get
		{
			// Wraps past 1: start 0.9 with length 0.3 gives end 0.2. The setter mirrors this, so
			// end 0.1 gives start 0.8.
			float e = start + length;
			if (e > 1)
				e -= 1;
			return e;
		}
		set
		{
			start = value - length;
			if (start < 0)
				start += 1;
		}
	}

	void Awake()
	{
		Instance = this;
		Init();
		PauseMenu.OnShow += OnPause;
		PauseMenu.OnHide += OnContinue;
		Race.OnResetGame += OnResetGame;
		Race.OnRaceEnd += OnRaceEnd;
		Race.OnPlayerFinished += OnPlayerFinished;
		// Any value other than "On" hides the minimap, and useMinimap keeps it hidden even if an
		// event reactivates the object.
		if(SettingsManager.GetString("minimap") != "On")
		{
			gameObject.SetActive(false);
			useMinimap = false;
		}
    }

    private void OnRaceEnd()
    {
		gameObject.SetActive(false);
	}

    private void OnPlayerFinished(ArcadeCarController car, float time)
    {
		if (car.IsPlayer())
			gameObject.SetActive(false);
	}

    private void OnResetGame()
	{
		gameObject.SetActive(true);

		t = 0;
		UpdateMesh();
	}

	private void OnDestroy()
	{
		// The events are reached through their types, so the handlers are removed here to stop
		// them from calling this object after it is destroyed.
		PauseMenu.OnShow -= OnPause;
		PauseMenu.OnHide -= OnContinue;
		Race.OnResetGame -= OnResetGame;
		Race.OnRaceEnd -= OnRaceEnd;
		Race.OnPlayerFinished -= OnPlayerFinished;
	}

	void OnPause()
	{
		gameObject.SetActive(false);
	}

	void OnContinue()
	{
		gameObject.SetActive(true);
	}
	
	public void Init()
	{
		if (spline == null && SceneReferences.Instance != null)
		{
			spline = SceneReferences.Instance.DefaultSpline;
		}
		rect = GetComponent<RectTransform>();
		// Alpha starts at 0, so the line stays invisible until GenerateMesh applies the canvas
		// group alpha.
		color = SceneReferences.Instance.minimapColor;
		GenerateVertices();
		SetMinimapColor(new Color(color.r, color.g, color.b, 0));
	}
	// Use this for initialization
	void Start()
	{
		CalculateRotation = SceneReferences.Instance.autoRotateMinimap;
		if (CalculateRotation)
		{
			// Rotates the map by the camera offset's angle from forward, minus 8 degrees.
			// Otherwise a fixed angle from SceneReferences is applied to the parent.
			float a = Vector3.Angle(-CameraController.Instance.offset, Vector3.forward);
			transform.localRotation = Quaternion.Euler(0f, 0f, a - 8f);
		}
		else {
			transform.parent.localRotation = Quaternion.Euler(new Vector3(0, 0, SceneReferences.Instance.minimapAngle));
		}
	}
	void LateUpdate()
	{
		// While the canvas group is fully transparent, the mesh and position are not updated.
		if (canvasGroup.alpha == 0)
			return;
		if (!useMinimap)
		{
			gameObject.SetActive(false);
			return;
		}
		ArcadeCarController car = GameManager.Instance.PlayerCar;
		if (car == null)
		{
			car = GameManager.Instance.GetGhost();
		}
		if (car == null)
		{
			return;
		}
		float local_t = car.GetRoadT(true);
		t = Utils.LerpAround01(t, local_t, Time.deltaTime);
		UpdateMesh();
		if (PlayerIcon!= null)
		{
			Vector3 worldPosition = PlayerIcon.position;
			Vector3 localPos = transform.parent.InverseTransformPoint(worldPosition);
			localPos.z = 0f;

			// Subtracts the icon's position in parent space, which moves the map so the icon ends
			// up at the parent's origin.
			rect.anchoredPosition3D -= localPos;
		}
	}

	/// <summary>
	/// Wraps into 0..1, so -0.1 becomes 0.9.
	/// </summary>
	private float ClosedT(float t)
	{
		while (t > 1) t--;
		while (t < 0) t++;
		return t;
	}
	public void UpdateMesh()
	{
		if (!spline.closedSpline)
		{
			// Open tracks clamp the window at the start; closed tracks wrap it to the end of the
			// lap.
			start = Mathf.Clamp01(t - 0.15f);
		}
		else
		{
			start = ClosedT(t - 0.15f);
		}


		GenerateMesh();
	}

	public void GenerateVertices()
	{
		// Sample spacing is scale divided by the spline point count. For example, 50 points at
		// scale 0.2 give a step of 0.004, or about 250 samples.
		float step = (1f / spline.RealPoints.Count) * scale;
		Spline.SplinePosition splinePosition;
		Vector3 left;
		// This local t shadows the field and only sets depth: each sample sits 0.001 further
		// toward negative z.
		float t = 0;
		leftVertices.Clear();
		rightVertices.Clear();
		midVertices.Clear();
		for (float i = 0; i <= 1;)
		{
			splinePosition = spline.GetPoint(i,true);
			// Copies world z into y to lay the track flat in the XY plane of the UI.
			splinePosition.pos.y = splinePosition.pos.z;
			splinePosition.pos.z = -t;
			splinePosition.dir.y = splinePosition.dir.z;
			splinePosition.dir.z = 0;
			splinePosition.dir = splinePosition.dir.normalized;

			// Perpendicular to the flattened direction within the XY plane. The edges are offset
			// from the centre line by width on each side.
			left = Vector3.Cross(splinePosition.dir, -Vector3.forward);

			Vector3 leftEdge = splinePosition.pos + left * width;
			Vector3 rightEdge = splinePosition.pos - left * width;

			leftVertices.Add(leftEdge);
			rightVertices.Add(rightEdge);
			midVertices.Add(splinePosition.pos);

			t += 0.001f;
			i += step;
		}
	}
	public void SetMinimapColor(Color c)
	{
		minimapLine.sharedMaterial.color = c;
	}

	Vector3[] linePoints = new Vector3[40];
	public void GenerateMesh()
	{
		// Line alpha follows the canvas group times baseAlpha, and is 0 while the group is
		// inactive in the hierarchy.
		float a = (canvasGroup.gameObject.activeInHierarchy ? canvasGroup.alpha : 0) * baseAlpha;
		SetMinimapColor(new Color(color.r, color.g, color.b, a));
		// Start vertex index: start 0.5 over 251 vertices gives 125.
		int i = (int)(start * (midVertices.Count - 1));
		int stepCount = (int)(midVertices.Count * length) / step;

		int lineCount = 40;
		int index = i;
		int total = (int)(midVertices.Count * length);
		// Integer spacing: 250 vertices with length 0.3 give total 75 and step0 1, so the 40
		// points span 40 vertices. Below 40 in total, step0 is 0 and all points fall on vertex i.
		int step0 = total / lineCount;
		for (int k = 0; k < lineCount; k++)
		{
			index = i + k * step0;
			// Closed tracks get only one wrap, so index stays valid only while the spacing keeps it
			// within one lap; open tracks clamp at the last vertex.
			if (index >= midVertices.Count)
				index = spline.closedSpline ? index - midVertices.Count : midVertices.Count - 1;
			linePoints[k] = midVertices[index];
		}
		minimapLine.SetPositions(linePoints);
	}
	

}
