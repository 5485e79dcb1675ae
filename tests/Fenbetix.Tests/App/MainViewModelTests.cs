using Avalonia.Headless.XUnit;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.App;

public class MainViewModelTests
{
    /// <summary>직렬 포트가 없는 기기의 링크 팩토리 — 시뮬레이터 세션만 쓴다.</summary>
    private sealed class NoSerialLinkFactory : ILinkFactory
    {
        public bool Supports(LinkKind kind) => kind != LinkKind.Serial;

        public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
            ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([]);

        public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
            throw new LinkOpenException("테스트 팩토리는 링크를 열지 않습니다.");
    }

    private static MainViewModel NewViewModel() => new(
        new NoSerialLinkFactory(),
        ParameterMetadataTable.LoadEmbedded(),
        null,
        new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")));

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>시뮬레이터에 연결하고 자동 읽기가 끝날 때까지 기다린다.</summary>
    private static async Task<MainViewModel> ConnectedSimulatorAsync()
    {
        MainViewModel vm = NewViewModel();
        vm.Mode = ConnectionMode.Simulator;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);
        await Until(() => vm.IsVehicleAlive && vm.HasParameters && !vm.IsBusy);
        return vm;
    }

    [AvaloniaFact]
    public async Task SimulatorSessionFillsTelemetryAndParametersAndStalesRowsOnDisconnect()
    {
        await using MainViewModel vm = await ConnectedSimulatorAsync();
        await Until(() => vm.Telemetry.Count > 0);
        Assert.Contains(vm.TelemetryGroups, g => g.Info.Key == "att");

        await vm.ReadParametersCommand.ExecuteAsync(null);
        Assert.Equal(ParameterMetadataTable.LoadEmbedded().Describe().Count(), vm.Parameters.Count);

        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
        Assert.All(vm.Telemetry, row => Assert.True(row.IsStale));
    }

    [AvaloniaFact]
    public async Task FactoryResetRestoresDefaultsButKeepsCalibration()
    {
        await using MainViewModel vm = await ConnectedSimulatorAsync();
        Assert.Null(await vm.WriteParameterValueAsync("ATC_RAT_RLL_P", 0.2));
        Assert.Null(await vm.WriteParameterValueAsync("RC1_MIN", 1000));

        vm.KeepCalibrationOnReset = true;
        vm.RequestFactoryResetCommand.Execute(null);
        Assert.True(vm.IsFactoryResetConfirming);
        await vm.ConfirmFactoryResetCommand.ExecuteAsync(null);

        Assert.Equal(0.135f, (float)vm.FindParameter("ATC_RAT_RLL_P")!.Value);
        Assert.Equal(1000, vm.FindParameter("RC1_MIN")!.Value);
        Assert.True(vm.HasUnsavedFlash);
    }

    [AvaloniaFact]
    public async Task ParameterFilterNeedsEveryTerm()
    {
        await using MainViewModel vm = await ConnectedSimulatorAsync();

        vm.ParameterFilter = "rc1_ min";

        Assert.Equal("RC1_MIN", Assert.Single(vm.Parameters).Name);
    }
}
