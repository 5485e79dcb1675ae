using System.Globalization;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// One predefined value of a staged field and its user-visible label ("code · description",
/// e.g. <c>1 · Standard</c>), so that enum numbers are presented with a human-readable
/// description rather than as a bare number.
/// </summary>
public sealed record ParameterValueOption(double Value, string Label)
{
    /// <summary>Full user-visible label: "code · description" ('·' with a space on each side).</summary>
    public string Text => $"{Value.ToString(CultureInfo.InvariantCulture)} · {Label}";
}
