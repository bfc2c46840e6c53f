using UnityEngine;

/// <summary>
/// Marks the in-race touch button panel; TutorialController looks it up on its own object.
/// </summary>
public class ButtonSettingsController : MonoBehaviour
{
}
