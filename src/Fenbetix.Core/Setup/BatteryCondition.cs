namespace Fenbetix.Core.Setup;

/// <summary>
/// The battery's state as the setup screen judges it.
/// </summary>
public enum BatteryCondition
{
	/// <summary>
	/// NoData is 0, the condition a default-initialised value reports.
	/// </summary>
	NoData,
	NoMonitor,
	NotConnected,
	ZeroVolts,
	Normal,
	Low,
	Critical,
	Unjudged,
}
