/*
 * Drives MainViewModel end to end in simulator mode on the headless Avalonia app.
 * ConnectedSimulatorAsync builds the view model through TestApp, connects, then polls until the
 * vehicle is alive, parameters are present and nothing is busy. Each test starts from that settled
 * state and disposes the view model with await using.
 */
using Avalonia.Headless.XUnit;
using Fenbetix.Core.FpgaFc;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.App;

public class MainViewModelTests
{
    /// <summary>시뮬레이터에 연결하고 자동 읽기가 끝날 때까지 기다린다.</summary>
    private static async Task<MainViewModel> ConnectedSimulatorAsync()
    {
        // With no link, the factory reports serial as unsupported and throws on every open, so
        // this connection can only succeed if simulator mode takes no link from the factory.
        MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory());
        vm.Mode = ConnectionMode.Simulator;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);
        await TestApp.Until(() => vm.IsVehicleAlive && vm.HasParameters && !vm.IsBusy);
        return vm;
    }

    [AvaloniaFact]
    public async Task SimulatorSessionFillsTelemetryAndParametersAndStalesRowsOnDisconnect()
    {
        await using MainViewModel vm = await ConnectedSimulatorAsync();
        await TestApp.Until(() => vm.Telemetry.Count > 0);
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
        Assert.Contains("그대로 둔 값: 보정값 1개(RC1_MIN)", vm.ProgressText);
        Assert.True(vm.HasUnsavedFlash);
    }

    [AvaloniaFact]
    public async Task ParameterFilterNeedsEveryTerm()
    {
        await using MainViewModel vm = await ConnectedSimulatorAsync();

        // Both terms are lowercase while the name is uppercase, and Assert.Single fails if any
        // other parameter also matches both terms.
        vm.ParameterFilter = "rc1_ min";

        Assert.Equal("RC1_MIN", Assert.Single(vm.Parameters).Name);
    }
}
