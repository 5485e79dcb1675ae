namespace Fenbetix.Core.Sitl;

/// <summary>
/// Values encoded into a UBX NAV-PVT frame for SITL's serial GPS input: TOW, fix type, satellite count,
/// latitude, longitude, height-MSL, horizontal accuracy, and NED velocity.
/// </summary>
public readonly record struct UbxNavPvtFix(
    uint TimeOfWeekMs,
    byte FixType,
    byte Satellites,
    double LatitudeDeg,
    double LongitudeDeg,
    double HeightMslM,
    uint HorizontalAccuracyMm,
    int VelocityNorthMmS = 0,
    int VelocityEastMmS = 0,
    int VelocityDownMmS = 0);
