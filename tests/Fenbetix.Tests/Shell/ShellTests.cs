/*
 * Tests for the application shell. One test writes layout, selected tab, HUD collapse and
 * connection fields through one view model, then checks that a second view model sharing the same
 * settings store restores them, and that resetting the layout leaves it unset in the store. Other
 * tests cover the pure ShellLayout sizing rules, the Escape gesture on a shown MainWindow, a
 * single DragCompleted per splitter drag, and close confirmation when flash writes are unsaved.
 * Timing checks pump the UI dispatcher in real time through PumpPast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Controls;
using Fenbetix.Core;
using Fenbetix.Core.Layout;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;
using Fenbetix.Views;

namespace Fenbetix.Tests.Shell;

public class ShellTests
{
    [AvaloniaFact]
    public async Task LayoutConnectionAndTabComeBackInANewViewModel()
    {
        AppSettingsStore store = TestApp.NewSettings();
        var layout = new ShellLayoutSettings { NavOnRight = true, MessagesAboveHud = true, SidePanelWidth = 320 };
        // The first view model is disposed before the second is built, so anything it persists
        // must already be in the store when the second one loads.
        await using (MainViewModel first = TestApp.NewViewModel(new MemoryLinkFactory(), store))
        {
            first.ShellLayout = layout;
            first.SelectedTabIndex = (int)MainTab.Parameters;
            first.IsHudPanelCollapsed = true;
            first.TcpHost = "localhost";
            first.UdpPort = "14560";
            first.Mode = ConnectionMode.Simulator;
            // Simulator mode, host and port are set before a real connect and disconnect, and the
            // second view model must then report those same values.
            await first.ConnectCommand.ExecuteAsync(null);
            Assert.True(first.IsConnected);
            await first.DisconnectCommand.ExecuteAsync(null);
        }

        await using MainViewModel second = TestApp.NewViewModel(new MemoryLinkFactory(), store);
        Assert.Equal(layout, second.ShellLayout);
        Assert.Equal((int)MainTab.Parameters, second.SelectedTabIndex);
        Assert.True(second.IsHudPanelCollapsed);
        Assert.Equal(ConnectionMode.Simulator, second.Mode);
        Assert.Equal("localhost", second.TcpHost);
        Assert.Equal("14560", second.UdpPort);

        second.ResetShellLayoutCommand.Execute(null);
        Assert.Null(store.Load().ShellLayout); // 기본 배치는 파일에 적지 않는다
    }

    [Fact]
    public void ShellLayoutRulesCleanAndClampExtents()
    {
        var dirty = new ShellLayoutSettings { NavOnRight = true, NavWidth = double.NaN, SidePanelWidth = -5, HudHeight = 200 };
        // The NaN and negative widths come back as defaults, while the valid HudHeight of 200 is
        // kept.
        Assert.Equal(new ShellLayoutSettings { NavOnRight = true, HudHeight = 200 }, ShellLayout.Sanitize(dirty));
        Assert.Equal(ShellLayoutSettings.Default, ShellLayout.Sanitize(null));

        // 라벨 최소 폭보다 좁게 끌면 가까운 쪽(아이콘 레일/라벨 최소 폭)으로, 넓게는 최대 폭까지.
        Assert.Equal((52, true), ShellLayout.NavWidth(80, 52, 140, 320));
        // A drag to 80 lies nearer the 52 rail than the 140 label minimum, so it snaps to 52 with
        // the flag set. A drag to 120 lies nearer 140, so it stays expanded at 140. A drag to 500
        // is held at the 320 maximum.
        Assert.Equal((140, false), ShellLayout.NavWidth(120, 52, 140, 320));
        Assert.Equal((320, false), ShellLayout.NavWidth(500, 52, 140, 320));

        // 상황 열은 최소 폭 이상, 본문 최소 폭을 남긴다.
        Assert.Equal(180, ShellLayout.SideWidth(100, 180, 1200, 200, 360));
        Assert.Equal(640, ShellLayout.SideWidth(900, 180, 1200, 200, 360));

        // With a width of 1200, 601 falls past the midpoint of 600 and drops on the right, while
        // 599 does not.
        Assert.True(ShellLayout.DropOnRight(601, 1200));
        Assert.False(ShellLayout.DropOnRight(599, 1200));
    }

    [AvaloniaFact]
    public async Task EscapeMinimisesAndHoldingItClosesTheWindow()
    {
        await using MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory());
        var window = new MainWindow { DataContext = vm };
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        // 누르고 곧 떼면 최소화만 된다.
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        // Minimising happens on the press itself, before the key is released.
        Assert.Equal(WindowState.Minimized, window.WindowState);
        window.KeyReleaseQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        // Once the key is up, waiting past the hold time must not close the window.
        await PumpPast(EscapeHoldGesture.HoldToExit);
        Assert.False(closed);

        // 누른 채로 HoldToExit가 지나면 평소의 닫기 경로로 닫힌다.
        window.WindowState = WindowState.Normal;
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await PumpPast(EscapeHoldGesture.HoldToExit);
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task DraggingASplitterCompletesOnce()
    {
        await using MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory());
        var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
        window.Show();
        // Running pending jobs lets layout finish, so the splitter has real bounds before it is
        // located and hit.
        Dispatcher.UIThread.RunJobs();
        var splitter = window.GetVisualDescendants().OfType<ShellSplitter>().First(s => s.Name == "HudSplitter");
        int completed = 0;
        splitter.DragCompleted += (_, _) => completed++;

        // The splitter's centre is mapped into window coordinates, because the headless mouse
        // events are delivered to the window.
        Point at = splitter.TranslatePoint(new Point(splitter.Bounds.Width / 2, splitter.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseMove(at + new Point(0, 30));
        window.MouseUp(at + new Point(0, 30), MouseButton.Left);
        Assert.Equal(1, completed);
    }

    private static async Task PumpPast(TimeSpan span)
    {
        // The extra 300 ms margin and the 20 ms loop of RunJobs let a dispatcher timer that is due
        // at the end of the span still fire before the wait ends.
        DateTime end = DateTime.UtcNow + span + TimeSpan.FromMilliseconds(300);
        while (DateTime.UtcNow < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    [AvaloniaFact]
    public async Task ClosingWithUnsavedWritesAsksFirst()
    {
        await using MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory());
        Assert.False(vm.RequestCloseConfirmation()); // 연결이 없으면 묻지 않는다

        vm.Mode = ConnectionMode.Simulator;
        await vm.ConnectCommand.ExecuteAsync(null);
        // The write is only attempted after the parameters have loaded and the view model is no
        // longer busy.
        await TestApp.Until(() => vm.HasParameters && !vm.IsBusy);
        Assert.Null(await vm.WriteParameterValueAsync("ATC_RAT_RLL_P", 0.2));
        Assert.True(vm.HasUnsavedFlash);

        Assert.True(vm.RequestCloseConfirmation());
        Assert.True(vm.IsCloseConfirming);
        // Cancelling clears the prompt, and nothing is subscribed to CloseConfirmed yet.
        vm.CancelCloseCommand.Execute(null);
        Assert.False(vm.IsCloseConfirming);

        bool confirmed = false;
        vm.CloseConfirmed += () => confirmed = true;
        // Asking again reopens the prompt. Confirming then raises CloseConfirmed and clears the
        // confirming state.
        Assert.True(vm.RequestCloseConfirmation());
        vm.ConfirmCloseCommand.Execute(null);
        Assert.True(confirmed);
        Assert.False(vm.IsCloseConfirming);
    }
}
