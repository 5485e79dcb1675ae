using System;

namespace Fenbetix.ViewModels;

/// <summary>
/// 안 보이는 뷰의 갱신 유무를 정하는 규칙. <see cref="BeginTracking"/> 전에는
/// 모든 뷰를 보이는 것으로 보아 평소처럼 갱신한다.
/// </summary>
public sealed class LazyView(Action catchUp)
{
    /// <summary>
    /// Detach stops at zero, so one Attach after extra Detach calls shows the view again.
    /// </summary>
    private int _attached;
    private bool _tracking;
    private bool _pending;

    /// <summary>추적 전이거나 붙은 뷰가 하나라도 있으면 참.</summary>
    public bool IsVisible => !_tracking || _attached > 0;

    /// <summary>갱신 전에 묻는다 — 안 보이면 갱신 대기로 표시하고 거짓을 돌려준다.</summary>
    public bool ShouldUpdate()
    {
        if (IsVisible)
            return true;

        _pending = true;
        return false;
    }

    /// <summary>가시성 추적을 시작한다.</summary>
    public void BeginTracking() => Set(() => _tracking = true);

    /// <summary>보이기 시작 — 갱신 대기 중이면 마지막 값으로 맞춘다.</summary>
    public void Attach() => Set(() => _attached++);

    /// <summary>숨기기 시작 — 다시 보일 때 맞추도록 갱신 대기로 표시한다.</summary>
    public void Detach() => Set(() => _attached = Math.Max(0, _attached - 1));

    private void Set(Action change)
    {
        bool wasVisible = IsVisible;
        change();
        bool visible = IsVisible;

        // Hiding marks pending even when no update was skipped, so the next show always calls
        // catchUp.
        if (wasVisible && !visible)
        {
            _pending = true;
            return;
        }

        // Only the hidden-to-visible edge catches up; a second Attach while already visible does
        // nothing.
        if (!wasVisible && visible && _pending)
        {
            _pending = false;
            catchUp();
        }
    }
}
