// 대역(stand-in): Mapsui.Projections.SphericalMercator — WGS84 경위도 ↔ 구면 메르카토르(EPSG:3857) 미터.
namespace Mapsui.Projections;

public static class SphericalMercator
{
    private const double Radius = 6378137;

    public static (double X, double Y) FromLonLat(double lon, double lat) =>
        (lon * Math.PI / 180 * Radius, Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) * Radius);

    public static (double Lon, double Lat) ToLonLat(double x, double y) =>
        (x / Radius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI);
}
