namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// One sensor's state as the present, enabled and health bits describe it.
/// </summary>
public enum FcSensorState
{
	/// <summary>
	/// Unknown is 0, so an unset state never reads as Healthy.
	/// </summary>
	Unknown,
	Absent,
	Disabled,
	Healthy,
	Unhealthy,
}
