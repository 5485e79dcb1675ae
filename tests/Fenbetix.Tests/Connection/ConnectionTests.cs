/*
 * Drives MainViewModel end to end over an in-memory serial link. Each test builds an
 * FcPortFactory, waits for its one port to be discovered and connects. It then plays the flight
 * controller through factory.Fc, sending heartbeats, raw text or status messages, or closing the
 * link. Finally it checks the status texts, alerts, tab and flags the view model derives. The
 * factory makes a new FcEnd on every open, so code that runs after a reconnect must read
 * factory.Fc again.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.ViewModels;
using static Fenbetix.Tests.Connection.FcPortFactory;
using static Fenbetix.Tests.TestApp;

namespace Fenbetix.Tests.Connection;

public class ConnectionTests
{
    /// <summary>
    /// Waits until discovery has filled the port list, then selects the port again, connects and
    /// asserts the connection is live. With mavlinkOnly the discovered endpoint is flagged
    /// MAVLink-only.
    /// </summary>
    private static async Task<(FcPortFactory Factory, MainViewModel Vm)> ConnectedAsync(bool mavlinkOnly = false)
    {
        var factory = new FcPortFactory { MavlinkOnly = mavlinkOnly };
        MainViewModel vm = factory.NewViewModel();
        await Until(() => vm.DiscoveredPorts.Count == 1);
        vm.SerialPort = Port;
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected);
        return (factory, vm);
    }

    [AvaloniaFact]
    public async Task ConnectShowsHeartbeatAndArmedStateAndDisconnectEnds()
    {
        var (factory, vm) = await ConnectedAsync();
        // Disposes the view model when the test ends, also when an assert fails.
        await using var _ = vm;
        // Straight after connecting and before any heartbeat, the status reports no FC response.
        // The first heartbeat moves it to connected, and a heartbeat with bit 128 set moves it to
        // armed.
        Assert.Equal("FC 응답 없음", vm.ConnectionStatusText);
        Assert.Contains("fc @ 115200", vm.StatusText);

        factory.Fc!.Heartbeat();
        await Until(() => vm.ConnectionStatusText == "연결됨" && vm.HasLinkHealth);
        factory.Fc.Heartbeat(armed: true);
        await Until(() => vm.ConnectionStatusText == "시동됨");

        // Disconnect must reset both the connection status and the general status text.
        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.Equal("연결 안 됨", vm.ConnectionStatusText);
        Assert.Equal("연결되지 않음", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task LinkLossReconnectsAfterPolicyDelay()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        factory.Fc!.Heartbeat();
        // Timing starts just before the close, so the elapsed time at reconnect must cover the
        // policy's delay before the first retry.
        var lost = Stopwatch.StartNew();
        factory.Fc.Close();

        await Until(() => vm.IsReconnecting);
        Assert.Contains("링크가 닫혔습니다", vm.AlertText);
        await Until(() => vm.IsConnected);
        Assert.True(lost.Elapsed >= ReconnectPolicy.DelayBefore(1));
        // Two opens: the first connect and the one reconnect.
        Assert.Equal(2, factory.Opens);
        Assert.StartsWith("다시 연결됨", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task BootloaderBannerEndsSessionAndOpensFirmwareUpload()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        // The bootloader banner arrives as plain ASCII, not as a MAVLink frame. Recognising it
        // must end the session, select the Tools tab and expand firmware upload.
        factory.Fc!.SendText("\r\nNEORV32 Bootloader\r\nAwaiting neorv32_exe.bin... ");

        await Until(() => vm.IsBootloaderDetected);
        Assert.False(vm.IsConnected);
        Assert.NotEmpty(vm.BootloaderNotice);
        Assert.Equal((int)MainTab.Tools, vm.SelectedTabIndex);
        Assert.True(vm.Tools.FirmwareUpload.IsExpanded);
    }

    [AvaloniaFact]
    public async Task SilentConsoleIsSwitchedToMavlinkAndBackAtDisconnect()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        FcEnd fc = factory.Fc!;

        // Without the MAVLink-only flag, the app writes a console command to the FC. After a
        // heartbeat, the last bytes that disconnect writes must be exit.
        await Until(() => fc.Received.Contains("\r\nmavlink usb\r\n"));
        fc.Heartbeat();
        await vm.DisconnectCommand.ExecuteAsync(null);

        Assert.EndsWith("exit\r\n", fc.Received);
    }

    [AvaloniaFact]
    public async Task UnsavedWriteAsksBeforeDisconnectUntilSaved()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        factory.Fc!.Heartbeat();
        await Until(() => vm.HasParameters && !vm.IsBusy);
        // A null result means the write went through. The one changed value is counted as not yet
        // saved to flash.
        Assert.Null(await vm.WriteParameterValueAsync("ATC_RAT_RLL_P", 0.2));
        Assert.Equal(1, vm.UnsavedFlashCount);

        // With unsaved writes, the first disconnect only raises the confirmation and stays
        // connected. Saving clears both the count and the prompt, so the second disconnect goes
        // through.
        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsDisconnectConfirming);
        Assert.True(vm.IsConnected);

        await vm.SaveUnsavedToFlashCommand.ExecuteAsync(null);
        Assert.Equal(0, vm.UnsavedFlashCount);
        Assert.False(vm.IsDisconnectConfirming);
        await vm.DisconnectCommand.ExecuteAsync(null);
        Assert.False(vm.IsConnected);
    }

    [AvaloniaFact]
    public async Task WarningStatusTextReachesBannerAndPreArm()
    {
        var (factory, vm) = await ConnectedAsync(mavlinkOnly: true);
        await using var _ = vm;
        // A severity 4 text with a PreArm prefix must reach the warning banner and the pre-arm
        // slot, and add exactly one status-text log entry.
        factory.Fc!.StatusText(4, "PreArm: RC not found");

        await Until(() => vm.LatestWarningText == "PreArm: RC not found");
        Assert.Equal("PreArm: RC not found", vm.LatestPreArm?.Text);
        Assert.Single(vm.StatusTextLogs);
    }
}
