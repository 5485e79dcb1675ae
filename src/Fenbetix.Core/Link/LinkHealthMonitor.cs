using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.Link;

/// <summary>값 표현의 게이지 조각에 들어가는 건 수치가 아니라 이 판정이다</summary>
public enum LinkHealthState
{
    Good,
    /// <summary>HEARTBEAT 가 늦거나 프레임이 버려지고 있다. 조작은 가능하지만 지켜봐야 한다</summary>
    Warning,
    /// <summary>HEARTBEAT 가 기준 시간 넘게 오지 않는다. FC 는 GCS 를 보고 있지 않다</summary>
    Lost,
}

/// <summary>
/// HEARTBEAT 경과와 최근 5초 창의 처리율·버려진 프레임 비율로 링크 건강을 판정한다.
/// 처리율과 버려진 프레임 비율은 전체 스트림을 기준으로 한다.
/// </summary>
public sealed class LinkHealthMonitor
{
    /// <summary>처리율과 버려진 프레임 비율을 집계하는 창 길이</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

    /// <summary>버려진 프레임 비율이 이 값 이상이면 경고</summary>
    public const double DropWarningPercent = 5.0;

    /// <summary>
    /// HEARTBEAT 가 오지 않으면 경고로 보는 시간 = HEARTBEAT 기대 주기의 2배.
    /// 주기는 기대 수신 속도 표에서 나오므로 표를 고치면 판정이 따라간다.
    /// </summary>
    public static TimeSpan HeartbeatLateAfter { get; } = TimeSpan.FromSeconds(
        2.0 / (MavlinkRateExpectations.GetExpectedRate(MavlinkMessageIds.Heartbeat)
               ?? throw new InvalidOperationException("HEARTBEAT 기대 주기가 표에 없다.")));

    /// <summary>
    /// Samples hold cumulative counters. Rates come from the difference between the newest and
    /// oldest sample.
    /// </summary>
    private readonly Queue<(DateTimeOffset At, long Accepted, long Dropped)> _samples = new();

    /// <summary>모아 둔 측정점을 모두 버린다</summary>
    public void Reset() => _samples.Clear();

    /// <summary>
    /// 새 측정점을 받아 링크 건강 한 순간을 돌려준다.
    /// 버려진 프레임 비율은 이 모니터 안에서만 최근 5초로 집계한다(누계를
    /// 델타로 환원 — 처리율과 같은 방식).
    /// </summary>
    public LinkHealthSnapshot Update(
        DateTimeOffset now, DateTimeOffset? lastHeartbeat, long acceptedFrames, long droppedFrames)
    {
        // 누계가 줄었거나 시각이 거꾸로 가면 새로 시작한 것으로 보고 비운다
        if (_samples.Count > 0)
        {
            var previous = _samples.Last();
            // Shrinking counters mean the counting restarted, and a backward clock would give
            // negative seconds. Either way the old baseline is unusable.
            if (acceptedFrames < previous.Accepted || droppedFrames < previous.Dropped || now < previous.At)
            {
                _samples.Clear();
            }
        }

        _samples.Enqueue((now, acceptedFrames, droppedFrames));

        // 창 바깥의 오래된 점은 버린다. 두 번째로 오래된 점도 창 시작 이전이면 첫째는 때가 지난 것.
        var windowStart = now - Window;
        // The newest sample at or before the window start is kept as the baseline. For example,
        // with samples at 0, 2, 4 and 6 and now = 6, the sample at 0 stays because 2 is after 1,
        // so the window spans 6 s rather than shrinking below 5 s.
        while (_samples.Count > 1 && _samples.ElementAt(1).At <= windowStart)
        {
            _samples.Dequeue();
        }

        double? framesPerSecond = null;
        double? dropPercent = null;

        // On the first call this is the sample just added, so seconds is 0 and both rates stay
        // null.
        var oldest = _samples.Peek();
        var seconds = (now - oldest.At).TotalSeconds;
        if (seconds > 0)
        {
            var accepted = acceptedFrames - oldest.Accepted;
            var dropped = droppedFrames - oldest.Dropped;
            framesPerSecond = accepted / seconds;

            var handled = accepted + dropped;
            // No frames in the window gives 0%, not null. For example, 95 accepted and 5 dropped
            // gives 5%, which is a warning.
            dropPercent = handled > 0 ? dropped * 100.0 / handled : 0;
        }

        // No heartbeat ever received gives a null age, which Judge treats as Lost.
        var heartbeatAge = lastHeartbeat is { } at ? now - at : (TimeSpan?)null;
        return new LinkHealthSnapshot(Judge(heartbeatAge, dropPercent), heartbeatAge, framesPerSecond, dropPercent);
    }

    /// <summary>
    /// <b>수치판정 진리표</b>: HEARTBEAT 가 없거나 경과 ≥ <see cref="FpgaFcProtocol.HeartbeatTimeout"/>
    /// → Lost (FC 가 GCS 를 보고 있지 않다); HEARTBEAT 경과 &gt; <see cref="HeartbeatLateAfter"/>
    /// 이거나 버려진 프레임 비율 ≥ <see cref="DropWarningPercent"/> → Warning; 그 외 → Good.
    /// Lost 가 먼저다 — FC 가 침묵한 동안 버려진 프레임 비율이 0.0% 로 평가돼도 Good 이 아니라
    /// Lost 여야 한다.
    /// </summary>
    public static LinkHealthState Judge(TimeSpan? heartbeatAge, double? recentDropPercent)
    {
        if (heartbeatAge is not { } age || age >= FpgaFcProtocol.HeartbeatTimeout)
        {
            return LinkHealthState.Lost;
        }

        // A null drop percent compares false, so only heartbeat lateness can warn. At 1 Hz
        // HEARTBEAT, HeartbeatLateAfter is 2 s.
        return age > HeartbeatLateAfter || recentDropPercent >= DropWarningPercent
            ? LinkHealthState.Warning
            : LinkHealthState.Good;
    }
}
