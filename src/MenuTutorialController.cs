using UnityEngine;
using I2.Loc;

/// <summary>
/// Tutorial hint box, in menus and races. ShowTutorial marks it open at once and shows the
/// localized term after the delay, counted in unscaled time because races stop time for
/// tutorials.
/// </summary>
public class MenuTutorialController : MonoBehaviour
{
	public static MenuTutorialController Instance;

	/// <summary>
	/// Term of the last hint shown.
	/// </summary>
	public static string currentID;

	public GameObject window;
	public TMPro.TextMeshProUGUI text;

	[System.NonSerialized]
	public bool isOpen;

	private float showTimer = -1f;

	void Awake()
	{
		Instance = this;
		window.SetActive(false);
	}

	void Update()
	{
		if (showTimer >= 0f)
		{
			showTimer -= Time.unscaledDeltaTime;
			if (showTimer < 0f)
			{
				window.SetActive(true);
			}
		}
	}

	public void ShowTutorial(string termId, float delay)
	{
		Debug.Log("show tutorial " + termId);
		currentID = termId;
		isOpen = true;
		text.text = ScriptLocalization.Get(termId);
		showTimer = delay;
	}

	public void HideTutorial()
	{
		isOpen = false;
		showTimer = -1f;
		window.SetActive(false);
	}
}
