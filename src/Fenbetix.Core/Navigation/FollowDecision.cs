namespace Fenbetix.Core.Navigation;

/// <summary>
/// Decides when the live map should recenter on the autopilot's position.
///
/// Comparing against the last centered position rather than the latest
/// notification is what stops a hovering drone from re-issuing a recenter
/// on every update where the position has not changed.
/// </summary>
public static class FollowDecision
{
    /// <param name="follow">the follow-latest-drone toggle</param>
    /// <param name="hasPosition">a usable autopilot fix exists</param>
    /// <param name="latitude">Incoming autopilot position, WGS84.</param>
    /// <param name="longitude">Incoming autopilot position, WGS84.</param>
    /// <param name="lastCentered">position the map last centered on; null before the first center</param>
    /// <returns>true when the map should move its center to the drone</returns>
    public static bool ShouldRecenter(
        bool follow,
        bool hasPosition,
        double latitude,
        double longitude,
        (double Latitude, double Longitude)? lastCentered)
    {
        // With the toggle off or no usable fix, the map never recenters, not even the first time.
        if (!follow || !hasPosition) return false;
        // Exact equality: any change in either coordinate recenters, and an identical repeat never
        // does.
        return lastCentered is not { } last
               || last.Latitude != latitude
               || last.Longitude != longitude;
    }
}
