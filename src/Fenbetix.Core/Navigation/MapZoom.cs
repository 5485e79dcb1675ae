namespace Fenbetix.Core.Navigation;

/// <summary>
/// Web-Mercator zoom levels ↔ map resolution (metres per pixel at the equator, 256-pixel tiles).
/// </summary>
public static class MapZoom
{
    /// <summary>Resolution of level 0: the earth's circumference over one 256-pixel tile.</summary>
    public const double Level0Resolution = 2 * Math.PI * 6378137 / 256;

    /// <summary>
    /// Each level halves the resolution: level 0 is about 156,543 m/px and level 1 about 78,272.
    /// </summary>
    public static double ResolutionForLevel(double level) => Level0Resolution / Math.Pow(2, level);

    /// <summary>
    /// This is the inverse of ResolutionForLevel and can return a fractional level. A resolution of
    /// zero or less gives 0.
    /// </summary>
    public static double LevelForResolution(double resolution) =>
        resolution > 0 ? Math.Log2(Level0Resolution / resolution) : 0;
}
