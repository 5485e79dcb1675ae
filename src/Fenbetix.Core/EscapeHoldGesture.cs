namespace Fenbetix.Core;

/// <summary>Esc 누름에 대한 창 조작(테스트 용이성을 위해 UI와 분리).</summary>
public enum EscapeAction
{
    /// <summary>아무것도 하지 않는다(롱프레스 진행 중의 반복 키다운 등).</summary>
    None,

    /// <summary>창을 최소화하고 예약 타이머를 시작.</summary>
    MinimizeAndStartTimer,

    /// <summary>창을 복귀.</summary>
    Restore,

    /// <summary>앱 종료.</summary>
    Exit,
}

/// <summary>Esc 롱프레스 = 종료 상태 머신 — 순수 로직(키 반복과 무관하게 동작).</summary>
/// <remarks>
/// 누름 → 최소화 + 타이머(HoldToExit 후 "아직 누르고 있음"을 이벤트로 받는다) →
/// 지속 중이면 종료 확정, 뗐으면 아무것도 하지 않는다.
/// </remarks>
public sealed class EscapeHoldGesture
{
    /// <summary>종료로 확정되는 누름 지속 시간.</summary>
    public static readonly TimeSpan HoldToExit = TimeSpan.FromSeconds(2);

    private bool _timerRunning;
    private bool _exitRequested;

    /// <summary>KeyDown에서 호출. 타이머를 지금 걸어야 하면
    /// <see cref="EscapeAction.MinimizeAndStartTimer"/>를 돌려준다.</summary>
    public EscapeAction OnKeyDown()
    {
        // Auto-repeat key-downs while the timer is armed, or once exit is decided, must not
        // minimise again.
        if (_exitRequested || _timerRunning)
        {
            // 롱프레스 중의 반복 키다운 — 타이머는 최초 1회만 시작.
            return EscapeAction.None;
        }

        _timerRunning = true;
        return EscapeAction.MinimizeAndStartTimer;
    }

    /// <summary>타이머 만료 시 호출. 종료 확정이면 <see cref="EscapeAction.Exit"/>,
    /// 아니면 <see cref="EscapeAction.None"/>.</summary>
    public EscapeAction OnTimerElapsed(bool escapeStillDown)
    {
        if (!_timerRunning)
        {
            // 걸려 있는 타이머가 없음.
            return EscapeAction.None;
        }

        // Cleared whatever the outcome, so after a release the next key-down can arm a fresh
        // timer.
        _timerRunning = false;
        if (!escapeStillDown || _exitRequested)
        {
            return EscapeAction.None;
        }

        // This flag is never cleared, so after Exit every later key-down and timer returns None.
        _exitRequested = true;
        return EscapeAction.Exit;
    }
}
