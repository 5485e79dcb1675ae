using System.Globalization;

namespace Fenbetix.Core.Navigation;

/// <summary>The local-position lines of the map panel, already formatted.</summary>
public sealed record LocalPositionTexts(string North, string East, string Up, string Distance, string Bearing);

/// <summary>
/// Formats LOCAL_POSITION_NED (metres from the EKF origin): north, east, up, the horizontal
/// distance from the origin and the bearing to the vehicle. A missing or non-finite value shows a dash.
/// </summary>
public static class LocalPositionReadout
{
    private const string Dash = "—";

    public static LocalPositionTexts Format(double? north, double? east, double? up)
    {
        double? n = Finite(north);
        double? e = Finite(east);
        string distance = Dash;
        string bearing = Dash;
        // Distance and bearing need both horizontal axes. Up never affects them.
        if (n is { } nv && e is { } ev)
        {
            double d = Math.Sqrt(nv * nv + ev * ev);
            distance = Metres(d);
            // Under 0.05 m from the origin the bearing stays a dash, even though the distance is
            // shown.
            if (d >= 0.05)
            {
                double deg = Math.Atan2(ev, nv) * 180 / Math.PI;
                // Atan2(east, north) is measured clockwise from north. The double modulo turns
                // negative angles into 0–360, so -90 becomes 270°.
                bearing = ((deg % 360 + 360) % 360).ToString("0", CultureInfo.InvariantCulture) + "°";
            }
        }

        return new LocalPositionTexts(
            n is { } a ? Metres(a) : Dash,
            e is { } b ? Metres(b) : Dash,
            Finite(up) is { } c ? Metres(c) : Dash,
            distance,
            bearing);
    }

    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;

    private static string Metres(double value) => value.ToString("0.0", CultureInfo.InvariantCulture) + " m";
}
