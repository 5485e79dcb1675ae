namespace Fenbetix.Core.Navigation;

/// <summary>
/// The rule for whether an autopilot reported position is a usable map position:
/// finite values, fix type 2 or better, not the origin, and within WGS84 bounds.
/// </summary>
public static class GpsPosition
{
    /// <remarks>
    /// 2D is the floor, not 3D, so that a ground vehicle holding a 2D fix still
    /// has a usable map position.
    /// </remarks>
    public const int MinimumFixType = 2;

    public static bool IsValid(double fixType, double latitude, double longitude)
    {
        if (!double.IsFinite(fixType) || !double.IsFinite(latitude) || !double.IsFinite(longitude))
            return false;

        // Fractional fix types below the floor, such as 1.5, are rejected.
        if (fixType < MinimumFixType) return false;

        // Exactly 0,0 is within bounds but is treated as no position.
        if (latitude == 0 && longitude == 0) return false;

        return latitude is >= -90 and <= 90
               && longitude is >= -180 and <= 180;
    }

    /// <summary>
    /// The fix-quality text for the display. Fix types 4, 5 and 6 are DGPS,
    /// RTK float and RTK fixed.
    /// </summary>
    public static string FixText(double fixType) => fixType switch
    {
        < 2 => "fix 없음",
        < 3 => "2D fix",
        < 4 => "3D fix",
        < 5 => "DGPS",
        < 6 => "RTK Float",
        < 7 => "RTK Fixed",
        _ => $"fix {fixType:0}",
    };
}
