namespace Fenbetix.Core.Setup;

/// <summary>
/// The failsafes the setup screen configures.
/// </summary>
public enum FailsafeKind
{
	/// <summary>
	/// Battery is 0, the kind a default-initialised value names.
	/// </summary>
	Battery,
	Gcs,
	Throttle,
}
