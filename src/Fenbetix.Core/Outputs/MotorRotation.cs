namespace Fenbetix.Core.Outputs;

/// <summary>
/// The direction a motor spins.
/// </summary>
public enum MotorRotation
{
	/// <summary>
	/// Cw is 0, the value a default-initialised rotation holds.
	/// </summary>
	Cw,
	Ccw,
}
