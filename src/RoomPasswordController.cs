/*
 * Stores the host's choice of using a room password, and the password itself, in CloudPlayerPrefs.
 * OnEnable reads the saved flag and applies it through UsePassword. UsePassword leaves only one of
 * the two buttons clickable, enables or disables the input field, and saves the flag. Turning the
 * password on reloads the saved text, while OnEndEdit saves each edit.
 */
using UnityEngine;
using UnityEngine.UI;
using CodeStage.AntiCheat.ObscuredTypes;

public class RoomPasswordController : MonoBehaviour 
{
	public Button enableButton;
	public Button disableButton;
	public InputField passwordEdit;

	private bool usePassword;
	/// <summary>
	/// ObscuredString comes from the anti-cheat library and keeps the value obscured in memory.
	/// </summary>
	private ObscuredString roomPassword = string.Empty;
	public string usePasswordPlayerPrefs = "useRoomPassword";
	public string passwordPlayerPrefs = "roomPassword";

	void Start()
	{

	}

	void OnEnable()
	{
		usePassword = CloudPlayerPrefs.Instance.GetInt(usePasswordPlayerPrefs, 0) > 0;
		UsePassword(usePassword);
	}

	void Update()
	{

	}

	public void UsePassword(bool useP)
	{
		if (useP)
		{
			enableButton.interactable = false;
			disableButton.interactable = true;
			passwordEdit.interactable = true;

			roomPassword = CloudPlayerPrefs.Instance.GetString(passwordPlayerPrefs, string.Empty);
			passwordEdit.text = roomPassword;
		}
		else
		{
			// Turning the password off erases the saved password, so turning it back on starts
			// with an empty field.
			CloudPlayerPrefs.Instance.SetString(passwordPlayerPrefs, string.Empty);
			passwordEdit.text = string.Empty;
			
			enableButton.interactable = true;
			disableButton.interactable = false;
			passwordEdit.interactable = false;
		}

		CloudPlayerPrefs.Instance.SetInt(usePasswordPlayerPrefs, useP ? 1 : 0);
	}

	public void OnEndEdit()
	{
		roomPassword = passwordEdit.text;
		CloudPlayerPrefs.Instance.SetString(passwordPlayerPrefs, roomPassword);
	}

	public void OnEnableButton()
	{
		UsePassword(true);
	}

	public void OnDisableButton()
	{
		UsePassword(false);
	}
}
