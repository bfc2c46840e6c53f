/*
 * A single row in the what's-new list. Set writes the given text to the TextMeshPro label and the
 * sprite to the Image; both fields must be assigned first.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WhatsNewItem : MonoBehaviour
{
	public TextMeshProUGUI text;
	public Image image;
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{

	}

	public void Set(string text, Sprite sprite)
	{
		this.text.text = text;
		image.sprite = sprite;
	}
}
