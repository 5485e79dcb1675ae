namespace Fenbetix.Core;

/// <summary>
/// What pressing Escape does.
/// </summary>
public enum EscapeAction
{
	/// <summary>
	/// None is 0, so a default-initialised EscapeAction does nothing.
	/// </summary>
	None,
	MinimizeAndStartTimer,
	Exit,
}
