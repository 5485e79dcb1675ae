namespace Fenbetix.Core;

/// <summary>
/// IMU 손실 경고 자동 해소 판정 — 순수 로직(누적 손실 카운터는 16비트로 래핑):
/// 누적값 증가 = 누락이 계속된다는 증거(경고 유지). 래핑으로 값이 줄어든 경우는
/// 모듈러 증가량으로 계산한다.
/// <para>직전과 같은 값이 오면(동일값 2개 연속) 경고를 푼다 — 실제 진행 중인 손실은
/// 증분이 이어져 풀리지 않는다.</para>
/// </summary>
public sealed class ImuLostTracker
{
    private const double WrapModulus = 65536d;
    private double? _previous;

    /// <summary>경고(손실 표시) 필요 여부.</summary>
    public bool IsWarning { get; private set; }

    /// <summary>
    /// 새 누적 손실 샘플. 직전 샘플보다 늘었으면 경고, 같으면 해제한다.
    /// null(시뮬레이션 등 미표시)과 유한하지 않은 값은 판정을 보류하고
    /// 기존 경고 상태를 그대로 돌려준다.
    /// </summary>
    public bool Update(double? value)
    {
        if (value is not { } lost || !double.IsFinite(lost))
        {
            // sample이 없다는 것을 "같은 값으로 변화 없음"으로 해석하지 않는다.
            return IsWarning;
        }

        // The first sample after construction or Reset only sets the baseline and leaves the
        // warning unchanged.
        if (_previous is { } previous)
        {
            // 래핑으로 감소하면 증가량 = (cur - prev + 65536) % 65536, 증가면 그대로.
            var increment = lost >= previous
                ? lost - previous
                : (lost - previous + WrapModulus) % WrapModulus;
            // An equal sample gives an increment of 0, which clears the warning.
            IsWarning = increment > 0;
        }
        _previous = lost;
        return IsWarning;
    }

    /// <summary>초기화(연결 해제·어댑터 교체 시 이전 연결의 상태를 이양하지 않음).</summary>
    public void Reset()
    {
        _previous = null;
        IsWarning = false;
    }
}
