namespace Fenbetix.Core.Link;

/// <summary>
/// 연결은 남아 있지만 바이트가 일정 시간 들어오지 않는 상태를 판정한다.
/// HEARTBEAT 수신은 화면 상태의 근거가 되지만 링크 복구를 트리거하지 않는다 —
/// 복구는 바이트 정지에 근거한다.
/// </summary>
public sealed class LinkSilenceWatchdog
{
    /// <summary>UDP·시뮬레이터에는 적용하지 않는다</summary>
    public static bool Applies(bool isUdp, bool isSimulator) => !isUdp && !isSimulator;

    /// <summary>이 시간 연속 바이트가 없으면 자동 복구</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    /// <summary>느린 링크에서는 더 길게 기다린다</summary>
    public static readonly TimeSpan SlowLinkTimeout = TimeSpan.FromSeconds(20);

    private long _lastBytes;
    private DateTimeOffset _lastChange;
    private bool _armed;

    /// <summary>
    /// A restart sets the byte baseline to zero, so the first non-zero total counts as a change.
    /// With armImmediately false, silence before any data never reports.
    /// </summary>
    public void Reset(DateTimeOffset now, bool armImmediately)
    {
        _lastBytes = 0;
        _lastChange = now;
        _armed = armImmediately;
    }

    /// <param name="paused">일시정지 중에는 무음이 정상이다 — 카운트하지 않는다</param>
    public bool IsSilent(DateTimeOffset now, long totalBytes, TimeSpan timeout, bool paused, out TimeSpan silentFor)
    {
        // Any difference counts as activity, including a total lower than before, and restarts the
        // silence clock.
        if (totalBytes != _lastBytes)
        {
            _lastBytes = totalBytes;
            _lastChange = now;

            // 실제로 데이터가 온 뒤부터 무음을 감시한다
            if (totalBytes > 0)
            {
                _armed = true;
            }
        }

        silentFor = now - _lastChange;
        // Pausing hides the result but does not stop the clock. After 10 s paused with an 8 s
        // timeout, the first call after resuming already reports silence.
        return _armed && !paused && silentFor >= timeout;
    }

    /// <summary>복구 근거로 상태바/로그에 쓰는 문장</summary>
    public static string Reason(TimeSpan silentFor)
        => $"링크에 {Math.Max(1, (int)Math.Round(silentFor.TotalSeconds))}초 동안 아무것도 오지 않아 다시 엽니다";
}
