using UnityEngine;

/// <summary>
/// The barrier of the Tutorial_3 track; it stays closed until the nitro bars are full.
/// </summary>
public class BeamController : MonoBehaviour
{
	public static BeamController Instance;

	public GameObject beam;

	public bool IsOpen { get; private set; }

	void Awake()
	{
		Instance = this;
	}

	public void OpenBeam()
	{
		IsOpen = true;
		beam.SetActive(false);
	}
}
