/*
 * Pulses an Image's alpha along a sine wave each frame. A random start phase of 0 to 4 keeps
 * several glows out of step.
 */
using UnityEngine;
using UnityEngine.UI;
public class ShopGlowController : MonoBehaviour 
{
	public float minAlpha, maxAlpha;
	public float flickerSpeed = 1;
	private Image image;
	Color c = Color.white;
	private float timer;
	
	void Start ()
	{
		image = GetComponent<Image>();
		timer = Random.Range(0f, 4f);
	}

	void LateUpdate()
	{
		timer += Time.deltaTime * flickerSpeed;
		float delta = maxAlpha - minAlpha;
		// The alpha swings half the range around minAlpha. For example, min 0.2 and max 0.8 give
		// 0.2 + 0.3·sin.
		float value = minAlpha + Mathf.Sin(timer) * 0.5f * delta;
		c.a = value;
		image.color = c;
	}
}
