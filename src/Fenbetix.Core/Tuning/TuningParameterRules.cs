/*
 * Stateless rules for tuning edits: HasLargeDeviation flags a value far from its default, using
 * LargeDeviationWarningMessage as the shared warning text, and the two TryGetLinked methods pair
 * roll and pitch parameters so an edit on one axis can be mirrored to the other.
 */
namespace Fenbetix.Core.Tuning;

public static class TuningParameterRules
{
    public const string LargeDeviationWarningMessage = "기본값 대비 큰 변경";

    public static bool HasLargeDeviation(double value, double? defaultValue)
    {
        // A null, zero or negative default gives no reference for a ratio, so no warning is
        // raised.
        if (defaultValue is null or <= 0)
        {
            return false;
        }

        var defaultVal = defaultValue.Value;
        // The limits are exclusive; with a default of 0.135, values below 0.03375 or above 0.54
        // are flagged, and exactly 0.54 is not.
        return value < defaultVal * 0.25 || value > defaultVal * 4.0;
    }

    /// <summary>
    /// Covers the four rate parameters and the angle P; yaw, altitude and filter names return false
    /// with an empty string in the out value.
    /// </summary>
    public static bool TryGetLinkedPitchParameter(string rollParamName, out string pitchParamName)
    {
        switch (rollParamName)
        {
            case TuningParameterNames.AtcRatRllP:
                pitchParamName = TuningParameterNames.AtcRatPitP;
                return true;
            case TuningParameterNames.AtcRatRllI:
                pitchParamName = TuningParameterNames.AtcRatPitI;
                return true;
            case TuningParameterNames.AtcRatRllD:
                pitchParamName = TuningParameterNames.AtcRatPitD;
                return true;
            case TuningParameterNames.AtcRatRllImax:
                pitchParamName = TuningParameterNames.AtcRatPitImax;
                return true;
            case TuningParameterNames.AtcAngRllP:
                pitchParamName = TuningParameterNames.AtcAngPitP;
                return true;
            default:
                pitchParamName = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Exact inverse of TryGetLinkedPitchParameter over the same five pairs, so mapping roll to
    /// pitch and back returns the original name.
    /// </summary>
    public static bool TryGetLinkedRollParameter(string pitchParamName, out string rollParamName)
    {
        switch (pitchParamName)
        {
            case TuningParameterNames.AtcRatPitP:
                rollParamName = TuningParameterNames.AtcRatRllP;
                return true;
            case TuningParameterNames.AtcRatPitI:
                rollParamName = TuningParameterNames.AtcRatRllI;
                return true;
            case TuningParameterNames.AtcRatPitD:
                rollParamName = TuningParameterNames.AtcRatRllD;
                return true;
            case TuningParameterNames.AtcRatPitImax:
                rollParamName = TuningParameterNames.AtcRatRllImax;
                return true;
            case TuningParameterNames.AtcAngPitP:
                rollParamName = TuningParameterNames.AtcAngRllP;
                return true;
            default:
                rollParamName = string.Empty;
                return false;
        }
    }
}
