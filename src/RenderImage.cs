/*
 * Shows the view of the attached camera inside a UI rect. Each Update measures the rect's
 * screen-space bounds, fits the camera to them, keeps a render texture of the same pixel size, and
 * renders into it manually. mainTexture hands that texture to the Graphic. OnDisable frees it, so
 * it is rebuilt on the next update.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(Camera))]

public class RenderImage : Graphic
{
	/// <summary>
	/// Scale factor relative to the smaller side of the rect. It sets the orthographic size below.
	/// </summary>
	public float size;
	private Canvas m_canvas;
	private Camera m_camera;
	private RectTransform m_rectTransform;
	private RenderTexture m_renderTexture;

	override protected void OnEnable()
	{
		m_rectTransform = GetComponent<RectTransform>();
		base.OnEnable();
	}

	override protected void OnDisable()
	{
		if (m_renderTexture != null)
		{
			m_renderTexture.Release();
			DestroyImmediate(m_renderTexture);
			m_renderTexture = null;
		}

		base.OnDisable();
	}

	private void Update()
	{
		if (gameObject.activeInHierarchy)
			UpdateCamera();
	}

	public void UpdateCamera()
	{
		if (m_camera == null)
			m_camera = GetComponent<Camera>();

		if (m_camera == null)
			m_camera = gameObject.AddComponent<Camera>();

		// The camera stays disabled so it draws only through the Render call below, not on its
		// own.
		m_camera.enabled = false;

		Rect rect = GetScreenRect(m_rectTransform);

		// Near-zero sizes become 1 pixel, which keeps the divisions and the texture size positive.
		if (rect.width <= 0.001f)
			rect.width = 1;
		if (rect.height <= 0.001f)
			rect.height = 1;

		float canvasScale = size * Mathf.Min(rect.width, rect.height);

		if (m_camera.orthographic)
		{
			// For a 400x200 rect with size 0.01, canvasScale is 2 and orthographicSize is 200/2/2
			// = 50.
			m_camera.orthographicSize = rect.height / 2f / canvasScale;
			m_camera.ResetAspect();
		}
		else
		{
			float angle = rect.height;
			float distance = canvasScale;
			m_camera.aspect = rect.width / rect.height;
		}

		if (m_renderTexture != null)
		{
			// Any change in whole-pixel size destroys the texture so it is recreated at the new
			// size.
			if (m_renderTexture.width != (int)rect.width || m_renderTexture.height != (int)rect.height)
			{
				m_renderTexture.Release();
				DestroyImmediate(m_renderTexture);
				m_renderTexture = null;
			}
		}

		if (rect.width > 0 && rect.height > 0)
		{
			if (m_renderTexture == null || !m_renderTexture.IsCreated())
			{
				Debug.Log("create new renderimage");
				m_renderTexture = new RenderTexture((int)rect.width, (int)rect.height, 24);
				m_renderTexture.hideFlags = HideFlags.DontSave;
				m_renderTexture.Create();
				// Marks the material dirty so the Graphic picks up the new mainTexture.
				SetMaterialDirty();

			}

			m_camera.targetTexture = m_renderTexture;
			m_camera.rect = new Rect(0, 0, 1, 1);
			m_camera.Render();
		}
	}

	/// <summary>
	/// Returns the screen-space bounding box of the rect's four corners. Only Screen Space - Camera
	/// canvases pass a camera.
	/// </summary>
	private Rect GetScreenRect(RectTransform rectTransform)
	{
		Vector3[] corners = new Vector3[4];
		rectTransform.GetWorldCorners(corners);

		float xMin = float.PositiveInfinity;
		float xMax = float.NegativeInfinity;
		float yMin = float.PositiveInfinity;
		float yMax = float.NegativeInfinity;

		var canvas = GetCanvas();
		Camera cam = null;
		if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera)
			cam = canvas.worldCamera;

		for (int i = 0; i < 4; i++)
		{
			// For Canvas mode Screen Space - Overlay there is no Camera, so
			// RectTransformUtility.WorldToScreenPoint is used with a null camera.

			Vector2 screenCoord = RectTransformUtility.WorldToScreenPoint(cam, corners[i]);

			if (screenCoord.x < xMin)
				xMin = screenCoord.x;

			if (screenCoord.x > xMax)
				xMax = screenCoord.x;

			if (screenCoord.y < yMin)
				yMin = screenCoord.y;

			if (screenCoord.y > yMax)
				yMax = screenCoord.y;
		}
		Rect result = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
		return result;
	}

	private Canvas GetCanvas()
	{
		Transform t = transform;
		Canvas canvas = null;
		canvas = t.GetComponentInParent<Canvas>();
		return canvas;
	}

	public override Texture mainTexture
	{
		get
		{
			// This is null until UpdateCamera creates the texture, and again after OnDisable.
			return m_renderTexture;
		}
	}
}
