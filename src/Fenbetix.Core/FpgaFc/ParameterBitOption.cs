namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// One named bit of a staged bit-map field: the set bits of the value can be shown as
/// checkboxes with human-readable labels instead of a decimal number.
/// </summary>
public sealed record ParameterBitOption(int Bit, string Label);
