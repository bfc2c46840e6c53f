/*
 * Sets the results header from the star count of the latest track, read from CloudPlayerPrefs on
 * enable. SetHeader first hides all stars. It then either shows the completed title and color and
 * animates the earned stars, or shows the failed title and color.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;

public class StarHeaderController : MonoBehaviour 
{
	public Color completeColor;
	public Color failColor;

	public Sprite starSprite, crownSprite;
	public TextMeshProUGUI title;
	public List<Graphic> bgItems = new List<Graphic>();
	public List<ResultsStarController> stars = new List<ResultsStarController>();

	void Start()
	{

	}

	void OnEnable()
	{
		SetHeader(CloudPlayerPrefs.Instance.GetInt("latest_track_stars", 0));
	}

	public void SetHeader(int starCount)
	{
		for (int i = 0; i < stars.Count; ++i)
		{
			stars[i].HideStar();
		}

		// A count of zero or below is treated as a failed race.
		if(starCount > 0)
		{
			title.text = "Race completed!";
			SetBGColor(completeColor);

			string prefix = "STAR_";
			int count = starCount;
			Sprite sprite = starSprite;
			// Counts above three switch to crowns. A count of 5 uses the crown sprite and animates
			// CROWN_1 and CROWN_2.
			if(starCount > 3)
			{
				prefix = "CROWN_";
				count = starCount - 3;
				sprite = crownSprite;
			}
			for (int i = 0; i < stars.Count; ++i)
			{
				stars[i].SetSprite(sprite);
			}

			// The stars list is indexed directly, so count must not exceed stars.Count.
			for (int i = 0; i < count; ++i)
			{
				stars[i].StartAnimation(prefix + (i+1).ToString());
			}
		}
		else
		{
			title.text = "Race failed!";
			SetBGColor(failColor);
		}
	}

	public void SetBGColor(Color c)
	{
		for (int i = 0; i < bgItems.Count; ++i)
		{
			bgItems[i].color = c;
		}
	}

	void Update()
	{

	}
}
