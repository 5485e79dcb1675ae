/*
 * Exercises the telemetry tab against the simulator connection: grouping and filtering of rows,
 * chart series and their persistence, CSV recording, the two-IMU comparison, and the rendered
 * tab's chart and copy menu. SimulatorAsync connects and waits until both att.yaw and hud.alt rows
 * exist, so tests can look rows up right away. CapturingFileDialogs stands in for platform dialogs
 * so the saved CSV text can be inspected. The IMU test uses a FakeFc instead to control raw
 * values.
 */
using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Abstractions.Files;
using Fenbetix.Controls;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;
using Fenbetix.Views;

namespace Fenbetix.Tests.Telemetry;

public class TelemetryTabTests
{
    /// <summary>저장 대화창 대신 내용을 받아 두는 파일 대화창.</summary>
    private sealed class CapturingFileDialogs : IFileDialogs
    {
        public string? Saved;

        /// <summary>
        /// Keeps the content and returns the suggested name as if the user saved there; opening and
        /// folder picking return null, as a cancelled dialog would.
        /// </summary>
        public Task<string?> SaveTextAsync(string title, string suggestedFileName, string fileTypeName, string extension, string content, CancellationToken cancellationToken)
        {
            Saved = content;
            return Task.FromResult<string?>(suggestedFileName);
        }

        public Task<(string FileName, string Content)?> OpenTextAsync(string title, string fileTypeName, string extension, CancellationToken cancellationToken) =>
            Task.FromResult<(string, string)?>(null);

        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    }

    private static async Task<MainViewModel> SimulatorAsync(AppSettingsStore? settings = null)
    {
        MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory(), settings);
        vm.Mode = ConnectionMode.Simulator;
        await vm.ConnectCommand.ExecuteAsync(null);
        await TestApp.Until(() => vm.FindTelemetryRow("att.yaw") is not null && vm.FindTelemetryRow("hud.alt") is not null);
        return vm;
    }

    [AvaloniaFact]
    public async Task RowsAreGroupedByLayoutWithUnitsAndFiltered()
    {
        await using MainViewModel vm = await SimulatorAsync();

        TelemetryGroupViewModel att = vm.TelemetryGroups.Single(g => g.Info.Key == "att");
        Assert.Equal(["Roll", "Pitch", "Yaw"], att.Rows.Select(r => r.DisplayName));
        Assert.EndsWith("°", att.Rows[0].Display);
        // The att group must come before the hud group.
        Assert.True(vm.TelemetryGroups.IndexOf(att) < vm.TelemetryGroups.IndexOf(vm.TelemetryGroups.Single(g => g.Info.Key == "hud")));

        // Lowercase "roll" matches the "Roll" row; the hud group has no match and is hidden as a
        // whole.
        vm.TelemetryFilter = "roll";
        Assert.Equal(["att.roll"], att.Rows.Where(r => r.IsVisible).Select(r => r.Channel));
        Assert.False(vm.TelemetryGroups.Single(g => g.Info.Key == "hud").IsVisible);

        vm.TelemetryFilter = "";
        Assert.All(vm.TelemetryGroups, g => Assert.True(g.IsVisible));
    }

    [AvaloniaFact]
    public async Task ChartSeriesIsAddedRemovedAndRemembered()
    {
        AppSettingsStore settings = TestApp.NewSettings();
        await using MainViewModel vm = await SimulatorAsync(settings);
        TelemetryRowViewModel roll = vm.FindTelemetryRow("att.roll")!;

        roll.ToggleChartCommand.Execute(null);
        // The new series and the 10-second window must already be in the store when read back with
        // Load.
        vm.TelemetryChart.SelectedTimeWindow = 10;
        Assert.True(roll.IsCharted);
        Assert.Equal(["att.roll"], vm.TelemetryChart.Series.Select(s => s.Channel));
        AppSettings saved = settings.Load();
        Assert.Equal(["att.roll"], saved.Ui!.ChartChannels!);
        Assert.Equal(10, saved.Ui.ChartTimeWindowSeconds);

        // A second view model over the same store restores the series without connecting.
        await using (MainViewModel next = TestApp.NewViewModel(new MemoryLinkFactory(), settings))
            Assert.Equal(["att.roll"], next.TelemetryChart.Series.Select(s => s.Channel));

        vm.TelemetryChart.RemoveSeriesCommand.Execute(vm.TelemetryChart.Series[0]);
        Assert.False(roll.IsCharted);
        Assert.False(vm.TelemetryChart.HasSeries);
        Assert.Empty(settings.Load().Ui!.ChartChannels!);
    }

    [AvaloniaFact]
    public async Task RecordingIsSavedAsCsvAndAnUnsavedOneIsNotDroppedSilently()
    {
        await using MainViewModel vm = await SimulatorAsync();
        var dialogs = new CapturingFileDialogs();
        vm.FileDialogs = dialogs;

        vm.StartTelemetryRecordingCommand.Execute(null);
        // Waits until recording runs and the count text no longer shows zero, so there is data to
        // save.
        await TestApp.Until(() => vm.TelemetryRecordingText.Contains("기록 중") && !vm.TelemetryRecordingText.Contains(" 0개"));
        vm.StopTelemetryRecordingCommand.Execute(null);

        // A second start while a recording is unsaved does not start; the text asks for one more
        // press instead.
        vm.StartTelemetryRecordingCommand.Execute(null);
        Assert.False(vm.IsTelemetryRecording);
        Assert.Contains("한 번 더", vm.TelemetryRecordingText);

        await vm.SaveTelemetryRecordingCommand.ExecuteAsync(null);
        // Splitting on '\n' and trimming '\r' lets the header check pass with either line ending;
        // each data row's third column must name a known telemetry row.
        string[] lines = dialogs.Saved!.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("elapsed_s,time,channel,value,unit", lines[0].TrimEnd('\r'));
        Assert.True(lines.Length > 1);
        Assert.All(lines.Skip(1), line => Assert.NotNull(vm.FindTelemetryRow(line.Split(',')[2])));
    }

    [AvaloniaFact]
    public async Task ImuComparisonShowsBothImusAndTheirDifference()
    {
        await using FakeFc fc = FakeFc.Create();
        await using MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory(fc.GcsLink));
        vm.Mode = ConnectionMode.Serial;
        vm.SerialPort = "mem";
        vm.SerialBaudRate = "115200";
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);

        fc.Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(1, 5));
        byte[] imu0 = new byte[22];
        // SCALED_IMU accelerations are in milli-g, so 1000 and 900 show as 9.81 and 8.83 m/s² with
        // a signed difference of +0.98.
        BinaryPrimitives.WriteInt16LittleEndian(imu0.AsSpan(MavlinkPayloads.ScaledImu.XAcc), 1000);
        byte[] imu1 = new byte[MavlinkPayloads.ScaledImu2.Length];
        BinaryPrimitives.WriteInt16LittleEndian(imu1.AsSpan(MavlinkPayloads.ScaledImu2.XAcc), 900);
        // 펌프는 다음 값이 올 때 모인 값을 내보내므로 FC처럼 계속 보낸다.
        await TestApp.Until(() =>
        {
            fc.Send(MavlinkMessageIds.ScaledImu, imu0);
            fc.Send(MavlinkMessageIds.ScaledImu2, imu1);
            return vm.FindTelemetryRow("imu1.acc_x") is not null;
        });

        // RefreshNow rebuilds the comparison rows at once instead of waiting for their next
        // update.
        vm.ImuComparison.RefreshNow();
        ImuComparisonRowViewModel accX = vm.ImuComparison.Rows[0];
        Assert.True(vm.ImuComparison.HasImu1);
        Assert.Equal(("9.81", "8.83", "+0.98"), (accX.Imu0Text, accX.Imu1Text, accX.DifferenceText));
    }

    [AvaloniaFact]
    public async Task TelemetryTabOpensWithItsChart()
    {
        await using MainViewModel vm = await SimulatorAsync();
        var window = new Window { Content = new MainView { DataContext = vm }, Width = 1400, Height = 900 };
        window.Show();
        vm.SelectedTabIndex = (int)MainTab.Telemetry;
        vm.FindTelemetryRow("att.roll")!.ToggleChartCommand.Execute(null);
        // RunJobs lets the tab switch and the new chart series reach the visual tree before it is
        // searched.
        Dispatcher.UIThread.RunJobs();

        LiveChartControl chart = window.GetVisualDescendants().OfType<LiveChartControl>().Single();
        Assert.Same(vm.TelemetryChart, chart.ViewModel);
        Assert.True(chart.IsEffectivelyVisible);
        Assert.Contains(window.GetVisualDescendants().OfType<Expander>(), e => e.DataContext is TelemetryGroupViewModel { Title: "ATT · 자세" });
        window.Close();
    }

    [AvaloniaFact]
    public async Task CopyValuePutsTheShownValueOnTheClipboard()
    {
        await using MainViewModel vm = await SimulatorAsync();
        vm.SelectedTabIndex = (int)MainTab.Telemetry;
        var window = new Window { Content = new MainView { DataContext = vm }, Width = 1400, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Takes the first row Border that has a context menu, opens it and clicks its first item
        // by raising ClickEvent.
        Border row = window.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is TelemetryRowViewModel && b.ContextMenu is not null);
        var value = (TelemetryRowViewModel)row.DataContext!;
        row.ContextMenu!.Open(row);
        ((MenuItem)row.ContextMenu.Items[0]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The clipboard is filled asynchronously, so the test waits for non-empty text, which must
        // start with the row's channel and "=".
        await TestApp.Until(() => window.Clipboard!.GetTextAsync().Result is { Length: > 0 });

        Assert.StartsWith(value.Channel + "=", await window.Clipboard!.GetTextAsync());
        window.Close();
    }
}
