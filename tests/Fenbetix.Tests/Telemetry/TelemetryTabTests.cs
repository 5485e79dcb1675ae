using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Abstractions.Files;
using Fenbetix.Abstractions.Link;
using Fenbetix.Controls;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;
using Fenbetix.Views;

namespace Fenbetix.Tests.Telemetry;

public class TelemetryTabTests
{
    /// <summary>직렬 포트 하나를 메모리 링크로 여는 팩토리 — 테스트가 그 맞은편 끝에서 FC 노릇을 한다.</summary>
    private sealed class MemoryLinkFactory : ILinkFactory
    {
        public readonly MemoryLink FcEnd = new();
        private readonly MemoryLink _gcsEnd = new();

        public MemoryLinkFactory()
        {
            FcEnd.Peer = _gcsEnd;
            _gcsEnd.Peer = FcEnd;
        }

        public bool Supports(LinkKind kind) => true;

        public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
            ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([]);

        public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
            ValueTask.FromResult<ILink>(_gcsEnd);
    }

    /// <summary>저장 대화창 대신 내용을 받아 두는 파일 대화창.</summary>
    private sealed class CapturingFileDialogs : IFileDialogs
    {
        public string? Saved;

        public Task<string?> SaveTextAsync(string title, string suggestedFileName, string fileTypeName, string extension, string content, CancellationToken cancellationToken)
        {
            Saved = content;
            return Task.FromResult<string?>(suggestedFileName);
        }

        public Task<(string FileName, string Content)?> OpenTextAsync(string title, string fileTypeName, string extension, CancellationToken cancellationToken) =>
            Task.FromResult<(string, string)?>(null);

        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken) => Task.FromResult<string?>(null);
    }

    private static string NewSettingsPath() =>
        Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json");

    private static MainViewModel NewViewModel(ILinkFactory factory, string settingsPath) =>
        new(factory, ParameterMetadataTable.LoadEmbedded(), null, new AppSettingsStore(settingsPath));

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    private static async Task<MainViewModel> SimulatorAsync(string? settingsPath = null)
    {
        MainViewModel vm = NewViewModel(new MemoryLinkFactory(), settingsPath ?? NewSettingsPath());
        vm.Mode = ConnectionMode.Simulator;
        await vm.ConnectCommand.ExecuteAsync(null);
        await Until(() => vm.FindTelemetryRow("att.yaw") is not null && vm.FindTelemetryRow("hud.alt") is not null);
        return vm;
    }

    [AvaloniaFact]
    public async Task RowsAreGroupedByLayoutWithUnitsAndFiltered()
    {
        await using MainViewModel vm = await SimulatorAsync();

        TelemetryGroupViewModel att = vm.TelemetryGroups.Single(g => g.Info.Key == "att");
        Assert.Equal(["Roll", "Pitch", "Yaw"], att.Rows.Select(r => r.DisplayName));
        Assert.EndsWith("°", att.Rows[0].Display);
        Assert.True(vm.TelemetryGroups.IndexOf(att) < vm.TelemetryGroups.IndexOf(vm.TelemetryGroups.Single(g => g.Info.Key == "hud")));

        vm.TelemetryFilter = "roll";
        Assert.Equal(["att.roll"], att.Rows.Where(r => r.IsVisible).Select(r => r.Channel));
        Assert.False(vm.TelemetryGroups.Single(g => g.Info.Key == "hud").IsVisible);

        vm.TelemetryFilter = "";
        Assert.All(vm.TelemetryGroups, g => Assert.True(g.IsVisible));
    }

    [AvaloniaFact]
    public async Task ChartSeriesIsAddedRemovedAndRemembered()
    {
        string settings = NewSettingsPath();
        await using MainViewModel vm = await SimulatorAsync(settings);
        TelemetryRowViewModel roll = vm.FindTelemetryRow("att.roll")!;

        roll.ToggleChartCommand.Execute(null);
        vm.TelemetryChart.SelectedTimeWindow = 10;
        Assert.True(roll.IsCharted);
        Assert.Equal(["att.roll"], vm.TelemetryChart.Series.Select(s => s.Channel));
        AppSettings saved = new AppSettingsStore(settings).Load();
        Assert.Equal(["att.roll"], saved.Ui!.ChartChannels!);
        Assert.Equal(10, saved.Ui.ChartTimeWindowSeconds);

        await using (MainViewModel next = NewViewModel(new MemoryLinkFactory(), settings))
            Assert.Equal(["att.roll"], next.TelemetryChart.Series.Select(s => s.Channel));

        vm.TelemetryChart.RemoveSeriesCommand.Execute(vm.TelemetryChart.Series[0]);
        Assert.False(roll.IsCharted);
        Assert.False(vm.TelemetryChart.HasSeries);
        Assert.Empty(new AppSettingsStore(settings).Load().Ui!.ChartChannels!);
    }

    [AvaloniaFact]
    public async Task RecordingIsSavedAsCsvAndAnUnsavedOneIsNotDroppedSilently()
    {
        await using MainViewModel vm = await SimulatorAsync();
        var dialogs = new CapturingFileDialogs();
        vm.FileDialogs = dialogs;

        vm.StartTelemetryRecordingCommand.Execute(null);
        await Until(() => vm.TelemetryRecordingText.Contains("기록 중") && !vm.TelemetryRecordingText.Contains(" 0개"));
        vm.StopTelemetryRecordingCommand.Execute(null);

        vm.StartTelemetryRecordingCommand.Execute(null);
        Assert.False(vm.IsTelemetryRecording);
        Assert.Contains("한 번 더", vm.TelemetryRecordingText);

        await vm.SaveTelemetryRecordingCommand.ExecuteAsync(null);
        string[] lines = dialogs.Saved!.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("time,elapsed_s,channel,value,unit", lines[0].TrimEnd('\r'));
        Assert.True(lines.Length > 1);
        Assert.All(lines.Skip(1), line => Assert.NotNull(vm.FindTelemetryRow(line.Split(',')[2])));
    }

    [AvaloniaFact]
    public async Task ImuComparisonShowsBothImusAndTheirDifference()
    {
        var factory = new MemoryLinkFactory();
        await using MainViewModel vm = NewViewModel(factory, NewSettingsPath());
        vm.Mode = ConnectionMode.Serial;
        vm.SerialPort = "mem";
        vm.SerialBaudRate = "115200";
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);

        var writer = new MavlinkFrameWriter(1, 1);
        await factory.FcEnd.WriteAsync(writer.Build(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(1, 5)), CancellationToken.None);
        byte[] imu0 = new byte[22];
        BinaryPrimitives.WriteInt16LittleEndian(imu0.AsSpan(MavlinkPayloads.ScaledImu.XAcc), 1000);
        byte[] imu1 = new byte[MavlinkPayloads.ScaledImu2.Length];
        BinaryPrimitives.WriteInt16LittleEndian(imu1.AsSpan(MavlinkPayloads.ScaledImu2.XAcc), 900);
        // 펌프는 다음 값이 올 때 모인 값을 내보내므로 FC처럼 계속 보낸다.
        await Until(() =>
        {
            factory.FcEnd.WriteAsync(writer.Build(MavlinkMessageIds.ScaledImu, imu0), CancellationToken.None);
            factory.FcEnd.WriteAsync(writer.Build(MavlinkMessageIds.ScaledImu2, imu1), CancellationToken.None);
            return vm.FindTelemetryRow("imu1.acc_x") is not null;
        });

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

        Border row = window.GetVisualDescendants().OfType<Border>().First(b => b.DataContext is TelemetryRowViewModel && b.ContextMenu is not null);
        var value = (TelemetryRowViewModel)row.DataContext!;
        row.ContextMenu!.Open(row);
        ((MenuItem)row.ContextMenu.Items[0]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(() => window.Clipboard!.GetTextAsync().Result is { Length: > 0 });

        Assert.StartsWith(value.Channel + "=", await window.Clipboard!.GetTextAsync());
        window.Close();
    }
}
