using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CareerRewardItem : MonoBehaviour {
	public GameObject requirement;
	public GameObject completed;


	// Use this for initialization
	void Start () {

	}

	// Update is called once per frame
	void Update () {

	}

	/// <summary>
	/// Exactly one of requirement and completed is shown.
	/// </summary>
	public void SetCompleted (bool comp) {
		requirement.SetActive (!comp);
		completed.SetActive (comp);
	}
}
