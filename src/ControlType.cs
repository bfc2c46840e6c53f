/// <summary>
/// Who drives a car.
/// </summary>
public enum ControlType
{
	Touch,
	Keyboard,
	Gamepad,
	AI
}
