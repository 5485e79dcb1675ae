using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Fenbetix.Core;

namespace Fenbetix.Views;

public partial class MainWindow : Window
{
    // Esc 롱프레스: 누르면 최소화, HoldToExit 동안 누르고 있으면 종료.
    private EscapeHoldGesture _escapeHold = new();
    private readonly DispatcherTimer _escapeTimer = new() { Interval = EscapeHoldGesture.HoldToExit };
    private bool _escapeDown;
    private WindowState _stateBeforeEscape = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
        _escapeTimer.Tick += (_, _) =>
        {
            _escapeTimer.Stop();
            ApplyEscape(_escapeHold.OnTimerElapsed(_escapeDown && IsActive));
        };
        // 최소화로 키보드를 잃은 창은 Esc를 뗀 것을 볼 수 없다 — 뗀 것으로 보고, 추측으로 닫지 않는다.
        Deactivated += (_, _) => _escapeDown = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape) return;
        _escapeDown = true;
        ApplyEscape(_escapeHold.OnKeyDown());
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key == Key.Escape) _escapeDown = false;
    }

    private void ApplyEscape(EscapeAction action)
    {
        switch (action)
        {
            case EscapeAction.MinimizeAndStartTimer:
                _stateBeforeEscape = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
                WindowState = WindowState.Minimized;
                _escapeTimer.Start();
                break;
            case EscapeAction.Restore:
                WindowState = _stateBeforeEscape;
                break;
            case EscapeAction.Exit:
                // 평소의 닫기 경로 — 저장 안 한 쓰기 확인이 보이도록 창을 먼저 되돌린다.
                WindowState = _stateBeforeEscape;
                Close();
                _escapeHold = new EscapeHoldGesture(); // 확인 배너에서 닫기를 취소하면 Esc를 다시 쓴다
                break;
        }
    }
}
