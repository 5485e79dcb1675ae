using System;
using System.IO;
using System.Net.Http;
using BruTile.Cache;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;
using Fenbetix.Core.Navigation;

namespace Fenbetix.Views.Navigation;

/// <summary>
/// Builds a <see cref="TileLayer"/> from a <see cref="MapTileProvider"/>. Disk
/// cache is best-effort — when the file cache cannot be opened, we degrade
/// to network-only by passing null.
/// </summary>
public static class MapTileLayerFactory
{
    public static TileLayer Create(MapTileProvider provider, string cacheRoot)
    {
        IPersistentCache<byte[]>? cache = null;
        try
        {
            // Each provider gets its own subdirectory, so tiles with the same zoom/x/y from
            // different providers never overwrite each other.
            string providerCache = Path.Combine(cacheRoot, provider.Id);
            // Succeeds if the directory exists; only IO and access failures fall back to
            // network-only, other exceptions propagate.
            Directory.CreateDirectory(providerCache);
            cache = new FileCache(providerCache, provider.FileExtension);
        }
        catch (IOException) { /* soft failure — network-only mode */ }
        catch (UnauthorizedAccessException) { /* soft failure — network-only mode */ }

        // Zoom levels run from 0 through provider.MaxZoom inclusive.
        var schema = new GlobalSphericalMercator(0, provider.MaxZoom);
        var source = new HttpTileSource(
            schema,
            provider.UrlTemplate,
            persistentCache: cache,
            name: provider.DisplayName,
            configureHttpRequestMessage: req =>
                req.Headers.UserAgent.ParseAdd("fenbetix/0.1 (fpgaFC ground station)"));

        return new TileLayer(source);
    }
}
