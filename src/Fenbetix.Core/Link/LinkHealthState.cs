namespace Fenbetix.Core.Link;

/// <summary>
/// How well the link to the vehicle is doing.
/// </summary>
public enum LinkHealthState
{
	/// <summary>
	/// Good is 0, so a default-initialised state reads as Good.
	/// </summary>
	Good,
	Warning,
	Lost,
}
