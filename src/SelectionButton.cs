/*
 * Styles one selection button as either buy or equip. Set resets the ButtonHelper to its normal
 * state, chooses colors, icon and text, then has the helper refresh its colors.
 */
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

public class SelectionButton : MonoBehaviour
{
	public VertexImage bg;
	public Image arrow;
	public TMPro.TextMeshProUGUI text;
	public Image icon;

	public Sprite coinSprite;
	public Sprite diamondSprite;
	public Sprite equippedSprite;

	public Color purchaseColor;
	public Color equipColor;
	public Color darken;

	// Use this for initialization
	void Start ()
	{
		
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}

	public void Set(bool purchased, bool equipped, bool rare, int price)
	{
		Debug.Log("selection button set");
		var h = GetComponent<ButtonHelper>();
		h.SetTargetState(h.normalState);
		h.Animate(1);

		if (!purchased)
		{
			bg.color = purchaseColor;
			// Color multiplication is per channel, so the arrow is a darkened tint of the
			// background.
			arrow.color = purchaseColor * darken;
			icon.gameObject.SetActive(true);
			if(rare)
				icon.sprite = diamondSprite;
			else
				icon.sprite = coinSprite;

			text.text = price.ToString();
		}
		else
		{
			bg.color = equipColor;
			arrow.color = equipColor * darken;
			icon.sprite = equippedSprite;
			// The equipped icon is shown only when the item is equipped.
			icon.gameObject.SetActive(equipped);

			if (equipped)
				text.text = ScriptLocalization.Get("EQUIPPED");
			else
				text.text = ScriptLocalization.Get("EQUIP");
		}

		h.UpdateColors();
	}
}
