namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// Which inertial calibration is requested.
/// </summary>
public enum ImuCalibrationKind
{
	/// <summary>
	/// Gyro is 0, the kind a default-initialised value requests.
	/// </summary>
	Gyro,
	Accel,
	GyroAndLevel,
}
