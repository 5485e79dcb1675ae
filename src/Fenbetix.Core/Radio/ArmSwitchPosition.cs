namespace Fenbetix.Core.Radio;

/// <summary>
/// Where the arming switch's channel sits.
/// </summary>
public enum ArmSwitchPosition
{
	/// <summary>
	/// Disarmed is 0, so a default-initialised position never requests arming.
	/// </summary>
	Disarmed,
	ArmRequested,
	Boundary,
}
