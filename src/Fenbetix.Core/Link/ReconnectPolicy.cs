namespace Fenbetix.Core.Link;

/// <summary>
/// 끊긴 링크를 자동으로 다시 열지, 언제 다시 열지 정한다.
/// </summary>
public static class ReconnectPolicy
{
    /// <summary>연결이 이만큼 유지되면 자동 재연결 실패 횟수를 처음부터 센다 — 불안정 링크의 영구 정지 방지</summary>
    public static readonly TimeSpan StableLinkDuration = TimeSpan.FromSeconds(10);

    /// <summary>
    /// LinkLost(예기치 않은 단선)만 자동 복구 대상이다. 시뮬레이터는 제외한다.
    /// </summary>
    public static bool ShouldReconnect(DisconnectCause cause, bool isSimulator)
        => cause == DisconnectCause.LinkLost && !isSimulator;

    /// <summary>
    /// n번째 재시도 전에 기다릴 시간(1초→2초→3초→5초, 이후 5초 유지).
    /// 디바이스의 드라이버 재등록을 기다리고 연속 실패 로그를 억제한다.
    /// </summary>
    public static TimeSpan DelayBefore(int attempt) => attempt switch
    {
        <= 1 => TimeSpan.FromSeconds(1),
        2    => TimeSpan.FromSeconds(2),
        3    => TimeSpan.FromSeconds(3),
        _    => TimeSpan.FromSeconds(5),
    };

    /// <summary>
    /// 끊기기 직전 연결이 충분히 유지되었으면 실패 횟수를 리셋하고, 그렇지 않으면 유지한다.
    /// </summary>
    public static int AttemptsAfterLinkLoss(int previousAttempts, TimeSpan connectedFor)
    {
        // For example, after 12 s connected with 4 failures the count resets to 0 and the next
        // delay is 1 s. After 3 s it stays at 4 and the next delay is 5 s.
        return connectedFor >= StableLinkDuration ? 0 : previousAttempts;
    }
}
