/*
 * Sets the "_Fade" color on two materials. SetFade applies fadeTo, and destroying this object
 * resets both to transparent black so the materials do not keep the fade.
 */
using UnityEngine;
using VallaNex;


public class FadeController : MonoBehaviour {
	public Material propMaterial;
	public Material bgMaterial;

	public Color fadeTo = Color.white;

	void Start () {
	
	}

	void OnDestroy()
	{
		SetDefault();
	}

	void SetDefault() {
		propMaterial.SetColor("_Fade", new Color(0, 0, 0, 0));
		bgMaterial.SetColor("_Fade", new Color(0, 0, 0, 0));
	}
	void Update () {
	
	}

	public void SetFade() {
		propMaterial.SetColor ("_Fade", fadeTo);
		bgMaterial.SetColor("_Fade", fadeTo);
	}
	
}
