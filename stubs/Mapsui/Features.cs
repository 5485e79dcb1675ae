// 대역(stand-in): Mapsui의 피처 — 점 피처(PointFeature)와 NetTopologySuite 도형 피처(Mapsui.Nts.GeometryFeature).
// 피처마다 그릴 스타일 목록을 가진다.
using Mapsui.Styles;
using NetTopologySuite.Geometries;

namespace Mapsui
{
    public abstract class BaseFeature
    {
        public List<IStyle> Styles { get; } = [];

        // 대역에는 그린 결과를 담아 두는 곳이 없으므로 알릴 곳도 없다.
        public void Modified()
        {
        }
    }

    public sealed class PointFeature(MPoint point) : BaseFeature
    {
        public MPoint Point { get; } = point;
    }
}

namespace Mapsui.Nts
{
    public sealed class GeometryFeature(Geometry geometry) : BaseFeature
    {
        public Geometry Geometry { get; set; } = geometry;
    }
}
