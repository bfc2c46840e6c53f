/*
 * Shows one row of a top-players or top-clans list, filled from a Data object. SetData binds the
 * data, and null hides the row. It shows either the player icon or the clan icon with its
 * background, then sets the name, score, trophy sprite and click action. A player sprite set later
 * through Data.SetSprite is marked dirty, and Update copies it into the icon of the row that
 * currently holds that data.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class TopPlayerItem : MonoBehaviour
{
	public GameObject playerIconRoot;
	public GameObject clanIconRoot;
	public Image playerIcon;
	public Image clanIconBG;
	public Image clanIcon;
	public Image trophyIcon;
	public Sprite trophySprite;
	public Sprite legendarySprite;
	public Text name;
	public TextMeshProUGUI score;

	public Action onClick;

	/// <summary>
	/// spriteDirty tells the bound row to copy sprite into its icon on its next Update.
	/// </summary>
	public class Data
	{
		public bool player;
		public string name;
		public string score;
		public Action onClick;

		public TopPlayerItem currentItem;
		public Sprite sprite;
		public Color bgColor;
		public Sprite clanSprite;
		public bool spriteDirty = false;
		public bool legendary = false;

		public void SetSprite(Sprite spr)
		{
			sprite = spr;
			spriteDirty = true;
		}
	}

	private Data currentData;
	private Sprite defaultSprite;

	private void Awake()
	{
		// Keeps the prefab's icon as a fallback for players without a sprite.
		defaultSprite = playerIcon.sprite;
	}

	void Start()
	{
	}

	void Update()
	{
		if (currentData != null && currentData.sprite != null && currentData.spriteDirty == true)
		{
			playerIcon.sprite = currentData.sprite;
			currentData.spriteDirty = false;
		}
	}

	public void SetData(Data data)
	{
		currentData = data;
		if (data == null)
		{
			if (gameObject.activeInHierarchy)
			{
				gameObject.SetActive(false);
			}
			return;
		}

		if (data.player)
		{
			if (currentData.sprite != null) playerIcon.sprite = currentData.sprite;
			else currentData.SetSprite(defaultSprite);
		}
		else
		{
			clanIconBG.color = data.bgColor;
			clanIcon.sprite = data.clanSprite;
		}

		// data is never null at this point, so ok is true and this only activates a hidden row.
		bool ok = data != null;
		if(ok != gameObject.activeInHierarchy)
		{
			gameObject.SetActive(ok);
		}

		playerIconRoot.SetActive(data.player);
		clanIconRoot.SetActive(!data.player);

		name.text = data.name;
		score.text = data.score;
		if(data.legendary)
		{
			trophyIcon.sprite = legendarySprite;
		}
		else
		{
			trophyIcon.sprite = trophySprite;
		}

		// OnClick calls this action only when it is non-null.
		onClick = data.onClick;
	}

	public void OnClick()
	{
		if (onClick != null)
		{
			onClick();
		}
	}
}
