namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// The SYS_STATUS sensor bits the station shows.
/// </summary>
[Flags]
public enum FcSensor : uint
{
	None = 0,
	Gyro = 1u << 0,
	Accel = 1u << 1,
	Mag = 1u << 2,
	Baro = 1u << 3,
	/// <summary>
	/// Bit 4 is skipped because each member keeps its SYS_STATUS bit position.
	/// </summary>
	Gps = 1u << 5,
	MotorOutputs = 1u << 15,
	RcReceiver = 1u << 16,
	Ahrs = 1u << 21,
	Battery = 1u << 25,
	Prearm = 1u << 28,
}
