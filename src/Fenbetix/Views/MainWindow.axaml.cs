using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Fenbetix.Core;

namespace Fenbetix.Views;

public partial class MainWindow : Window
{
    // Esc 롱프레스: 누르면 최소화, HoldToExit 동안 누르고 있으면 종료.
    private EscapeHoldGesture _escapeHold = new();
    /// <summary>
    /// The timer interval is exactly HoldToExit, so the exit decision is made once, at the moment
    /// the hold would be complete.
    /// </summary>
    private readonly DispatcherTimer _escapeTimer = new() { Interval = EscapeHoldGesture.HoldToExit };
    private bool _escapeDown;
    private WindowState _stateBeforeEscape = WindowState.Normal;

    public MainWindow()
    {
        InitializeComponent();
        _escapeTimer.Tick += (_, _) =>
        {
            // Stopped first so each Esc press gets a single decision; only the next
            // MinimizeAndStartTimer starts it again.
            _escapeTimer.Stop();
            // Only an X11 window ("XID") can ask the keyboard directly. Elsewhere, or when X11
            // cannot answer, the tracked flag counts only while the window is still active.
            var stillDown = TryGetPlatformHandle()?.HandleDescriptor == "XID" ? X11Keyboard.IsEscapeDown() : null;
            ApplyEscape(_escapeHold.OnTimerElapsed(stillDown ?? (_escapeDown && IsActive)));
        };
        // 최소화로 키보드를 잃은 창은 Esc를 뗀 것을 볼 수 없다 — X11에서는 키보드 상태를 직접 묻고,
        // 물을 수 없으면 뗀 것으로 보아 추측으로 닫지 않는다.
        Deactivated += (_, _) => _escapeDown = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key != Key.Escape) return;
        // Set before the gesture runs, because the timer reads this flag when it fires.
        _escapeDown = true;
        ApplyEscape(_escapeHold.OnKeyDown());
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Only releasing Esc clears the flag; other keys leave it alone.
        if (e.Key == Key.Escape) _escapeDown = false;
    }

    private void ApplyEscape(EscapeAction action)
    {
        switch (action)
        {
            case EscapeAction.MinimizeAndStartTimer:
                // A press while already minimized must not record Minimized, or Restore and Exit
                // would leave the window hidden.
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

/// <summary>X11 키보드 상태 — 최소화된 창도 Esc가 아직 눌려 있는지 알 수 있다.</summary>
internal static class X11Keyboard
{
    private const int XK_Escape = 0xff1b;

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(nint name);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern byte XKeysymToKeycode(nint display, nint keysym);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XQueryKeymap(nint display, byte[] keys);

    /// <summary>Esc가 눌려 있으면 true, 물을 수 없으면 null.</summary>
    public static bool? IsEscapeDown()
    {
        try
        {
            var display = XOpenDisplay(0);
            if (display == 0) return null;
            try
            {
                var code = XKeysymToKeycode(display, XK_Escape);
                var keys = new byte[32];
                XQueryKeymap(display, keys);
                // XQueryKeymap fills 32 bytes, one bit per keycode 0–255 with the low bit first.
                // For example, keycode 9 is bit 1 of keys[1].
                return (keys[code / 8] & (1 << (code % 8))) != 0;
            }
            finally
            {
                // The display is closed on every path, including the one that returns the key
                // state.
                XCloseDisplay(display);
            }
        }
        catch (DllNotFoundException)
        {
            // Without libX11 the state is unknown rather than released, so the caller falls back
            // to its own flag.
            return null;
        }
    }
}
