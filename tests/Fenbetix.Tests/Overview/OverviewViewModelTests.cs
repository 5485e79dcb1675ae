/*
 * Tests the Overview part of MainViewModel against an in-memory flight controller. The test holds
 * the far end of a linked MemoryLink pair, writes MAVLink frames into it with its own frame
 * writer, and reads back what the view model sends. NewViewModel hands the near end to the view
 * model through a link factory and a per-instance temporary settings file, so status-strip choices
 * saved by one view model can be loaded by a second one in the same test. The link tests call
 * ConnectedAsync first; it connects and waits until the first heartbeat has set the armed state.
 */
using System.Buffers.Binary;
using Avalonia.Headless.XUnit;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Setup;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.Overview;

public class OverviewViewModelTests
{
    private readonly MemoryLink _fcEnd = new();
    private readonly MemoryLink _gcsEnd = new();
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    /// <summary>
    /// A GUID in the name gives each test instance its own settings file.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json");

    public OverviewViewModelTests()
    {
        // Each end writes into its peer's queue, so both ends must point at each other before
        // anything is sent.
        _fcEnd.Peer = _gcsEnd;
        _gcsEnd.Peer = _fcEnd;
    }

    private MainViewModel NewViewModel() => new(
        new MemoryLinkFactory(_gcsEnd), ParameterMetadataTable.LoadEmbedded(), null, new AppSettingsStore(_settingsPath));

    /// <summary>
    /// The write is not awaited because MemoryLink finishes it at once by queueing a copy for the
    /// peer.
    /// </summary>
    private void Send(uint messageId, byte[] payload) =>
        _fcEnd.WriteAsync(_writer.Build(messageId, payload), CancellationToken.None);

    /// <summary>SYS_STATUS — 사전점검 비트(bit28)만 있고 건강 여부는 <paramref name="prearmOk"/>.</summary>
    private static byte[] SysStatus(bool prearmOk)
    {
        // Every field except the three sensor masks stays zero.
        var payload = new byte[31];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.SysStatus.SensorsPresent), (uint)FcSensor.Prearm);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.SysStatus.SensorsEnabled), (uint)FcSensor.Prearm);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.SysStatus.SensorsHealth), prearmOk ? (uint)FcSensor.Prearm : 0);
        return payload;
    }

    private async Task<MainViewModel> ConnectedAsync(bool armed)
    {
        MainViewModel vm = NewViewModel();
        vm.Mode = ConnectionMode.Serial; // 링크 팩토리를 거치는 것은 직렬 연결뿐이다
        vm.SerialPort = "mem";
        vm.SerialBaudRate = "115200";
        await vm.ConnectCommand.ExecuteAsync(null);
        // Base mode 0x81 differs from 0x01 only by the 0x80 bit, which the wait below expects to
        // read back as IsArmed.
        Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(armed ? (byte)0x81 : (byte)0x01, 0));
        await TestApp.Until(() => vm.IsConnected && vm.IsArmed == armed);
        return vm;
    }

    [AvaloniaFact]
    public async Task PreflightRowTurnsOkWhenFcPreArmBitBecomesHealthy()
    {
        await using MainViewModel vm = await ConnectedAsync(armed: false);
        PreflightCheckRowViewModel Row() => vm.Overview.PreflightChecks.Single(r => r.Title == "FC 사전점검 메시지");

        Send(MavlinkMessageIds.SysStatus, SysStatus(prearmOk: false));
        // A failing prearm bit must mark the row as a problem and keep it visible.
        await TestApp.Until(() => Row().IsProblem && Row().IsShown);

        Send(MavlinkMessageIds.SysStatus, SysStatus(prearmOk: true));
        await TestApp.Until(() => Row().IsOk);
        Assert.False(Row().IsShown); // 통과한 행은 접힌다
        // Toggling the passed-row filter brings the collapsed row back.
        vm.Overview.TogglePassedPreflightCommand.Execute(null);
        Assert.True(Row().IsShown);
    }

    [AvaloniaFact]
    public async Task ImuUseSwitchIsRefusedWhileArmed()
    {
        await using MainViewModel vm = await ConnectedAsync(armed: true);

        // Turning IMU 0 on while armed must be refused with a message, and no PARAM_SET may reach
        // the FC.
        vm.Overview.Imu0Use.IsChecked = true;

        Assert.Contains("시동 중에는 바꿀 수 없습니다", vm.Overview.ImuSelectionMessage);
        var parser = new MavlinkParser();
        var buffer = new byte[4096];
        // Nothing else reads this end, so the loop drains every frame queued since connecting and
        // then listens 300 ms longer for a late write; cancellation of the token is the normal way
        // out.
        using var quiet = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        try
        {
            int read;
            while ((read = await _fcEnd.ReadAsync(buffer, quiet.Token)) > 0)
                Assert.DoesNotContain(parser.Push(buffer.AsSpan(0, read)), f => f.MessageId == MavlinkMessageIds.ParamSet);
        }
        catch (OperationCanceledException)
        {
        }
    }

    [AvaloniaFact]
    public async Task HiddenStripGroupIsSavedAndRestored()
    {
        await using (MainViewModel vm = NewViewModel())
        {
            // Hides the RC input group. After disposal the settings file must hold RcInput false
            // and a new view model must start with it hidden; resetting removes the whole
            // StatusStrip section, which then loads back as null.
            vm.Overview.SetStripGroupVisible(StatusStripGroup.RcInput, false);
            Assert.True(vm.Overview.IsStripRcHidden);
        }

        Assert.False(new AppSettingsStore(_settingsPath).Load().StatusStrip!.RcInput);
        await using MainViewModel again = NewViewModel();
        Assert.True(again.Overview.IsStripRcHidden);
        again.Overview.ResetStripGroupsCommand.Execute(null);
        Assert.Null(new AppSettingsStore(_settingsPath).Load().StatusStrip);
    }
}
