namespace Fenbetix.Core;

/// <summary>
/// Whether a flight mode may be chosen.
/// </summary>
public enum FlightModeAvailability
{
	/// <summary>
	/// Selectable is 0, the value a default-initialised field holds.
	/// </summary>
	Selectable,
	Experimental,
	Disabled,
}
