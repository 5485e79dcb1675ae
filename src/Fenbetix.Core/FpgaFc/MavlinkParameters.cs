namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// The value types a parameter is packed as.
/// </summary>
public enum ParamPackType : byte
{
	/// <summary>Eight bits.</summary>
	Int8 = 1,

	/// <summary>Sixteen bits.</summary>
	Int16 = 2,

	/// <summary>Thirty-two bits.</summary>
	Int32 = 3,

	/// <summary>An IEEE-754 single.</summary>
	Float = 4,
}
