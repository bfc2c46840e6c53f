// Lets files that import only VallaNex write Easing.EasingType.X.
global using Easing = VallaNex.Easing;

namespace VallaNex.Easing
{
	/// <summary>
	/// Curves for ActionHandler tweens; see ActionHandler.Ease for the formulas.
	/// </summary>
	public enum EasingType
	{
		LINEAR,
		SINE_IN,
		SINE_OUT,
		SINE_IN_OUT,
		EASE_OUT,
		BOUNCE_OUT
	}
}
