// 대역(stand-in): Mapsui의 레이어 — 피처를 담는 WritableLayer와 타일 레이어(Mapsui.Tiling.Layers.TileLayer).
// 타일은 네트워크로만 오고 이 프로그램은 네트워크를 쓰지 않으므로, 타일 레이어는 아무것도 그리지 않는다.
using BruTile.Web;
using Mapsui.Styles;

namespace Mapsui.Layers
{
    /// <summary>지도에 겹쳐 그리는 한 층. 컨트롤은 <see cref="Features"/>를 그린다.</summary>
    public abstract class Layer
    {
        internal abstract IEnumerable<BaseFeature> Features { get; }
    }

    public sealed class WritableLayer : Layer
    {
        private readonly List<BaseFeature> _features = [];

        public string? Name { get; set; }

        /// <summary>레이어 전체 스타일. 부르는 곳은 비워 두고 피처마다 스타일을 준다.</summary>
        public IStyle? Style { get; set; }

        internal override IEnumerable<BaseFeature> Features => _features;

        public void Add(BaseFeature feature) => _features.Add(feature);

        public void Clear() => _features.Clear();

        // 그리는 쪽이 매번 피처를 새로 읽으므로 알릴 곳이 없다. 다시 그리기는 MapControl.RefreshGraphics.
        public void DataHasChanged()
        {
        }
    }
}

namespace Mapsui.Tiling.Layers
{
    public sealed class TileLayer : Mapsui.Layers.Layer, IDisposable
    {
        public TileLayer(HttpTileSource source)
        {
        }

        // 받을 수 있는 타일이 없다(네트워크 없음).
        internal override IEnumerable<BaseFeature> Features => [];

        public void Dispose()
        {
        }
    }
}

namespace Mapsui.Tiling
{
    // 부르는 곳의 using Mapsui.Tiling 이 가리킬 이름공간. 쓰는 형식은 없다.
    internal static class NamespaceAnchor
    {
    }
}

namespace Mapsui.Extensions
{
    // 부르는 곳의 using Mapsui.Extensions 가 가리킬 이름공간. 쓰는 형식은 없다.
    internal static class NamespaceAnchor
    {
    }
}
