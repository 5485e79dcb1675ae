namespace Fenbetix.Core.Setup;

/// <summary>
/// The outcome of one preflight check.
/// </summary>
public enum PreflightStatus
{
	/// <summary>
	/// Ok is 0, so a default-initialised status reads as Ok, not Unknown.
	/// </summary>
	Ok,
	Problem,
	Unknown,
}
