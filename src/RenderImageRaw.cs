/*
 * Renders the attached camera into a RenderTexture sized to the target's on-screen pixel rectangle
 * and shows it in the target's RawImage. LateUpdate keeps trying to initialize until that
 * rectangle is at least 4 by 4 pixels. In static mode, the camera renders for the frame the
 * texture is built and is then disabled. OnDestroy releases the texture.
 */
using UnityEngine;


// issues: ui does not get scaled correctly if recttransform is changed on the renderer but the rendertexture is static
// the rendertexture resolution will stay the same
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform), typeof(Camera))]
public class RenderImageRaw : MonoBehaviour {
	public Canvas canvas;
	private Camera camera;
	private RectTransform m_rectTransform;
	private RenderTexture m_renderTexture;
	public GameObject target;
	private bool init = false;
	private bool staticRender = false;

	/// <summary>
	/// Clears init so the next LateUpdate rebuilds the texture and renders once. The LateUpdate
	/// after that disables the camera.
	/// </summary>
	public void SetStaticRender() {
		if (camera != null) {
			camera.enabled = true;
		}
		init = false;
		staticRender = true;
	}

	public void Awake() {
		if (target == null) {
			target = this.gameObject;
		}
		camera = GetComponent<Camera>(); // renderer camera
		m_rectTransform = target.GetComponent<RectTransform>(); // influences the resolution of the rendertexture
	}

	private void Init() {
		// Forces layout first so the measured rectangle matches the current canvas layout.
		Canvas.ForceUpdateCanvases();
		Rect screenRect = GetScreenRect(m_rectTransform);
		// Smaller rectangles, such as a layout not yet sized, are retried every frame.
		if (screenRect.width >= 4 && screenRect.height >= 4) {
			CreateTexture(screenRect);
			init = true;
		}
	}

    protected void OnEnable() {
		// Turns the camera back on after reactivation. In static mode the next LateUpdate turns it
		// off again, after one more render.
		if (init) {
			camera.enabled = true;
        }
    }

	public void OnDestroy() { // cleanup
		if (m_renderTexture != null) {
			camera.targetTexture = null;
			m_renderTexture.Release();
			DestroyImmediate(m_renderTexture);
		}
		m_renderTexture = null;
		init = false;
	}

	private void LateUpdate() {
		// Checked before Init, so in the frame the texture is created the camera stays on and
		// renders once.
		if (init && staticRender) {
			camera.enabled = false;
		}

		if (!init) {
			Init(); // when reinit occures, the object should be visible once at least
		}
	}

	private void CreateTexture(Rect screenRect) {
		if (m_renderTexture != null) {
			// The old texture is detached from the camera before it is released.
			camera.targetTexture = null;
			m_renderTexture.Release();
			DestroyImmediate(m_renderTexture);
		}

		camera.enabled = true;

		// Size is truncated to whole pixels, for example 200.7 becomes 200, with a 24-bit depth
		// buffer.
		m_renderTexture = new RenderTexture((int)screenRect.width, (int)screenRect.height, 24);
		m_renderTexture.hideFlags = HideFlags.DontSave;

		camera.targetTexture = m_renderTexture;
		camera.rect = new Rect(0f, 0f, 1f, 1f);
		// The target must carry a RawImage to show the result.
		target.GetComponent<RawImage>().texture = m_renderTexture;
	}

	/// <summary>
	/// Returns the screen-space bounding box of the rectangle's four world corners. The camera
	/// stays null unless the canvas is Screen Space - Camera, which treats the corners as overlay
	/// coordinates.
	/// </summary>
	private Rect GetScreenRect(RectTransform rectTransform) {
		Vector3[] corners = new Vector3[4];
		rectTransform.GetWorldCorners(corners);
		float xMin = float.PositiveInfinity;
		float xMax = float.NegativeInfinity;
		float yMin = float.PositiveInfinity;
		float yMax = float.NegativeInfinity;

		Camera camera = null;
		if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera) {
			camera = canvas.worldCamera;
		}

		for (int i = 0; i < 4; i++) {
			Vector2 screenCoord = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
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
}
