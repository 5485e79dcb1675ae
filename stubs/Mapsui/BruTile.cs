// 대역(stand-in): 타일 라이브러리 BruTile — 타일 디스크 캐시(FileCache), 구면 메르카토르 타일 체계, HTTP 타일 원천.
// 타일은 네트워크로만 오고 이 프로그램은 네트워크를 쓰지 않으므로, 원천은 설정만 담고 아무것도 받지 않는다.
namespace BruTile.Cache
{
    public interface IPersistentCache<T>
    {
    }

    /// <summary>타일을 <paramref name="directory"/> 아래 파일로 둔다. 대역에는 둘 타일이 없다.</summary>
    public sealed class FileCache : IPersistentCache<byte[]>
    {
        public FileCache(string directory, string format)
        {
        }
    }
}

namespace BruTile.Predefined
{
    /// <summary>레벨 <paramref name="minZoom"/>~<paramref name="maxZoom"/>의 256픽셀 구면 메르카토르 타일.</summary>
    public sealed class GlobalSphericalMercator
    {
        public GlobalSphericalMercator(int minZoom, int maxZoom)
        {
        }
    }
}

namespace BruTile.Web
{
    using BruTile.Cache;
    using BruTile.Predefined;

    public sealed class HttpTileSource
    {
        public HttpTileSource(
            GlobalSphericalMercator schema,
            string urlFormatter,
            IPersistentCache<byte[]>? persistentCache = null,
            string? name = null,
            Action<HttpRequestMessage>? configureHttpRequestMessage = null)
        {
        }
    }
}
