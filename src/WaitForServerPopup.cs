using UnityEngine;
using TMPro;

public class WaitForServerPopup : MonoBehaviour
{
	public TextMeshProUGUI text;
	public Transform rotateImage;

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
		// Turns the spinner clockwise at 270 degrees per second, independent of frame rate.
		rotateImage.Rotate(new Vector3(0, 0, -Time.deltaTime * 270f));
	}
}
