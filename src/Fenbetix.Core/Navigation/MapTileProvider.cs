namespace Fenbetix.Core.Navigation;

/// <summary>
/// One slippy-map tile source: its stable id (also the cache folder name), the label shown in the
/// picker, the attribution the provider requires, and what the tile layer needs to fetch tiles.
/// </summary>
public sealed record MapTileProvider(
    string Id,
    string DisplayName,
    string Attribution,
    string UrlTemplate,
    string FileExtension,
    int MaxZoom);

/// <summary>The tile sources the map offers, first = default.</summary>
public static class MapTileProviders
{
    /// <summary>
    /// The first entry is the default that Find falls back to, so reordering changes the default
    /// map. Ids also name the cache folders, so renaming one leaves its cached tiles behind. The
    /// Esri template takes y before x.
    /// </summary>
    public static IReadOnlyList<MapTileProvider> All { get; } =
    [
        new("osm", "OpenStreetMap", "© OpenStreetMap contributors",
            "https://tile.openstreetmap.org/{z}/{x}/{y}.png", "png", 19),
        new("esri-imagery", "위성 (Esri World Imagery)", "Tiles © Esri — Source: Esri, Maxar, Earthstar Geographics",
            "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}", "jpg", 19),
    ];

    /// <summary>The provider with <paramref name="id"/>; an unknown or empty id falls back to the default.</summary>
    public static MapTileProvider Find(string? id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>Where tiles are cached on disk: one folder per provider under this root.</summary>
    public static string DefaultCacheRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "fenbetix", "tiles");
}
