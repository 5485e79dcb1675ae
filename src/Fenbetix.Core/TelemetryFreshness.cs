namespace Fenbetix.Core;

/// <summary>
/// 화면 쪽 신선도 시계.
/// 갱신이 끊긴 화면을 오래된 상태로 판단한다.
/// </summary>
public static class TelemetryFreshness
{
    /// <summary>이만큼 갱신이 없으면 화면을 오래된 상태로 본다.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// 느린 링크용 확장 시한.
    /// </summary>
    public static readonly TimeSpan SlowLinkStaleAfter = TimeSpan.FromSeconds(12);

    /// <summary>기본 시한으로 판단한다.</summary>
    public static bool IsStale(DateTimeOffset receivedAt, DateTimeOffset now)
        => now - receivedAt > StaleAfter;

    /// <summary>시한을 지정해 판단한다.</summary>
    public static bool IsStale(DateTimeOffset receivedAt, DateTimeOffset now, TimeSpan staleAfter)
        => now - receivedAt > staleAfter;
}
