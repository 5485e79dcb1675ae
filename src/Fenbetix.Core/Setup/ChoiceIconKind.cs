namespace Fenbetix.Core.Setup;

/// <summary>
/// The picture shown beside a setup choice.
/// </summary>
public enum ChoiceIconKind
{
	/// <summary>
	/// Quad is 0, the value a default-initialised kind holds.
	/// </summary>
	Quad,
	Hexa,
	Plus,
	X,
	Board,
	BoardUpsideDown,
}
