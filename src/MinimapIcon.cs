/*
 * Moves one car's marker on the minimap. Start reparents the icon under the minimap, colours it as
 * player or other, and orders it so the followed car draws on top. Update hides it while the car's
 * road position is outside the minimap's start to end window. Otherwise it fades the icon near the
 * window edges and places it from the car's position in the spline's local space.
 */
using UnityEngine;
using UnityEngine.UI;

public class MinimapIcon : MonoBehaviour
{
	private ArcadeCarController car;

	private Image image;

	private Spline defaultSpline;

	private Minimap minimapInstance;

	private Color iconColor;

	public Color PlayerColor = Color.blue;

	public Color OtherColor = Color.red;

	private void Start()
	{
		minimapInstance = Minimap.Instance;
		image = GetComponent<Image>();
		car = GetComponentInParent<ArcadeCarController>();
		defaultSpline = SceneReferences.Instance.DefaultSpline;
		// The icon switches itself off with no minimap or car, and for ghosts in cup races.
		if (minimapInstance == null || car == null || (car.IsGhost() && GameManager.currentCupTrack != null))
		{
			gameObject.SetActive(false);
			return;
		}
		iconColor = car.IsPlayer() ? PlayerColor : OtherColor;
		transform.SetParent(minimapInstance.transform, false);
		// The player, or the ghost in ghost view mode, is drawn last and registered as the
		// minimap's followed icon.
		if (car.IsPlayer() || (car.IsGhost() && GameManager.Instance.Settings.GhostViewMode))
		{
			transform.SetAsLastSibling();
			minimapInstance.PlayerIcon = transform;
		}
		else
		{
			transform.SetAsFirstSibling();
		}
	}

	private void Update()
	{
		if (!car.gameObject.activeInHierarchy)
		{
			gameObject.SetActive(false);
			return;
		}
		float roadT = car.GetRoadT();
		if (minimapInstance.start < minimapInstance.end)
		{
			image.enabled = roadT >= minimapInstance.start && roadT <= minimapInstance.end;
		}
		else
		{
			// When start is past end the window wraps around the lap end. For example, start 0.9
			// and end 0.1 show roadT 0.95 and 0.05.
			image.enabled = roadT >= minimapInstance.start || roadT <= minimapInstance.end;
		}
		if (!image.enabled)
		{
			return;
		}
		// Alpha is 0 at a window edge and reaches full 0.05 inside it. With start 0.5, a roadT of
		// 0.52 gives 0.4.
		float edgeFade = Mathf.Min(Mathf.Abs(minimapInstance.start - roadT), Mathf.Abs(minimapInstance.end - roadT)) / 0.05f;
		iconColor.a = Mathf.Clamp01(edgeFade) * minimapInstance.canvasGroup.alpha * minimapInstance.baseAlpha;
		image.color = iconColor;
		Vector3 localPosition = defaultSpline.transform.InverseTransformPoint(car.transform.position);
		// Spline-local z becomes the icon's vertical axis, and height is dropped.
		localPosition.y = localPosition.z;
		localPosition.z = 0f;
		transform.localPosition = localPosition;
	}
}
