namespace Fenbetix.Abstractions.Parameters;

/// <summary>
/// Static metadata for one flight-controller parameter (everything except its value, which is read separately).
/// This covers its index in the FC parameter list, canonical name and wire value type. It also holds the bounds and
/// default the FC advertises (absent when the FC doesn't report them), its unit and group, and whether the parameter
/// is read-only on this vehicle.
/// </summary>
/// <param name="Index">The parameter's position in the FC parameter list, `0..ExpectedCount-1`.</param>
/// <param name="Name">The parameter's canonical name.</param>
/// <param name="Type">The parameter's wire value type.</param>
/// <param name="Minimum">The advertised lower bound, or `null` if the FC doesn't report one.</param>
/// <param name="Maximum">The advertised upper bound, or `null` if the FC doesn't report one.</param>
/// <param name="Default">The FC's default value for this parameter, or `null` if the FC doesn't report one.</param>
/// <param name="Unit">The unit suffix the FC advertises (e.g. `cm`, `m`), or `null` when the FC doesn't report one.</param>
/// <param name="Group">The group/category the parameter belongs to (e.g. `"Heli: Rotors"`), or `null` when the FC doesn't group it.</param>
/// <param name="IsReadOnly">Whether the parameter is read-only on this vehicle.</param>
public sealed record ParameterDescriptor(
    int Index,
    string Name,
    ParameterValueType Type,
    double? Minimum,
    double? Maximum,
    double? Default,
    string? Unit,
    string? Group,
    bool IsReadOnly)
{
    /// <summary>
    /// Whether <paramref name="value"/> falls at-or-between the advertised <see cref="Minimum"/>/<see cref="Maximum"/>
    /// bounds (each bound, when present, is inclusive). An absent bound doesn't constrain its side, so a parameter
    /// with no advertised range accepts any value.
    /// </summary>
    public bool IsInKnownRange(double value)
    {
        // Written as !(value >= min) rather than value < min so that NaN fails whenever a minimum
        // is advertised.
        if (Minimum is { } min && !(value >= min))
        {
            return false;
        }
        if (Maximum is { } max)
        {
            // The maximum is inclusive: with Maximum 100, a value of 100 passes and 100.5 fails.
            // NaN also fails here.
            return value <= max;
        }
        // Reached only when no maximum is advertised. With neither bound advertised, even NaN is
        // accepted.
        return true;
    }
}
