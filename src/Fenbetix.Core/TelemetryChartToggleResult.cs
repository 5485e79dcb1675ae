namespace Fenbetix.Core;

/// <summary>
/// What toggling a value on the telemetry chart did.
/// </summary>
public enum TelemetryChartToggleResult
{
	/// <summary>
	/// Added is 0, the result a default-initialised value reports.
	/// </summary>
	Added,
	Removed,
	Full,
}
