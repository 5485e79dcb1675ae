using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests;

/// <summary>
/// 직렬 포트를 열면 주어진 링크(메모리 링크의 GCS 끝 등)를 돌려주는 팩토리. 링크가 없으면 직렬을 지원하지 않는다 —
/// 앱이 팩토리를 거쳐 여는 것은 직렬 링크뿐이다.
/// </summary>
internal sealed class MemoryLinkFactory(ILink? link = null) : ILinkFactory
{
    /// <summary>
    /// Non-serial kinds are always reported as supported; serial only when a link was given.
    /// </summary>
    public bool Supports(LinkKind kind) => link is not null || kind != LinkKind.Serial;

    public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([]);

    /// <summary>
    /// Without a link, a serial connect fails the way a port that can't be opened does.
    /// </summary>
    public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
        link is null ? throw new LinkOpenException("테스트 팩토리는 링크를 열지 않습니다.") : ValueTask.FromResult(link);
}

/// <summary>App이 만드는 대로 MainViewModel을 만든다 — 설정 파일은 임시 경로에.</summary>
internal static class TestApp
{
    public static AppSettingsStore NewSettings() =>
        new(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json"));

    public static MainViewModel NewViewModel(ILinkFactory factory, AppSettingsStore? settings = null) =>
        new(factory, ParameterMetadataTable.LoadEmbedded(), null, settings ?? NewSettings());

    /// <summary>조건이 맞을 때까지(최대 10초) 기다린다. 기다리는 동안 <paramref name="each"/>를 되풀이한다.</summary>
    public static async Task Until(Func<bool> condition, Action? each = null)
    {
        // 500 tries × 20 ms gives about 10 s. The final assert checks once more and turns a
        // timeout into a failure.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            each?.Invoke();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }
}
