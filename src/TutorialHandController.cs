/*
 * Loops a tap hint: the hand slides from an offset point to its anchor while shrinking, and a ring
 * grows and fades in the opposite phase.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TutorialHandController : MonoBehaviour {


	
	public RectTransform hand;
	public RectTransform ring;
	float animationTimer = 0f;
	public float animationLength = 1f;
	public float handMoveDistance = 5f;
	public float handAngle = 60f;
	public float scaleTo = 0.85f;
	public float ringScaleFrom = 0.25f;
	public float ringScaleTo = 1.5f;



	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		animationTimer += Time.deltaTime;

		// The start offset lies handMoveDistance along handAngle, e.g. 5 at 60 degrees gives (2.5,
		// 4.33).
		Vector3 startPoint = new Vector3(Mathf.Cos(handAngle * Mathf.Deg2Rad), Mathf.Sin(handAngle * Mathf.Deg2Rad), 0f) * handMoveDistance;
		Vector3 targetPoint = Vector3.zero;

		float animationSpeed = 2 * Mathf.PI / animationLength;
		// t swings between 0 and 1 once per animationLength seconds.
		float t = (1f + Mathf.Sin(animationTimer * animationSpeed)) * 0.5f;

		hand.anchoredPosition = Vector3.Lerp(startPoint, targetPoint, t);
		hand.localScale = Vector3.Lerp(Vector3.one, Vector3.one * scaleTo, t);

		float ringAniTimer = Mathf.Sin(animationTimer * animationSpeed + Mathf.PI);
		float tRing = (1f + ringAniTimer) * 0.5f;
		ring.localScale = Vector3.Lerp(Vector3.one * ringScaleFrom, Vector3.one * ringScaleTo, tRing);
		
		float alpha = Mathf.Lerp(1, 0, tRing);

		// The ring is hidden while tRing is below 0.5, so it appears only in the later half of its
		// growth and at most half opaque.
		if(ringAniTimer<0)
		{
			alpha = 0;
		}

		ring.GetComponent<Image>().color = new Color(1, 1, 1, alpha);
	}
}
