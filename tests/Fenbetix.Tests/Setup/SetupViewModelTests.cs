/*
 * Drives the setup tab's frame, flight mode, battery and failsafe sections, and the rendered tab,
 * against a MainViewModel connected over an in-memory link to a scripted FC. Rig connects the app,
 * answers its parameter download and keeps heartbeats flowing. Each test then acts on a Setup
 * sub-view-model. For a write, the command is started first, Rig.AnswerWriteAsync reads the
 * PARAM_SET and echoes it back as a PARAM_VALUE, and only then is the command awaited.
 */
using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Fenbetix.Core.Mavlink;
using Fenbetix.Tests.Protocol;
using Fenbetix.Controls;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Setup;

/// <summary>설정 탭의 네 부분을 MainViewModel과 메모리 링크의 가짜 FC로 돌린다.</summary>
public class SetupViewModelTests
{
    /// <summary>연결되어 파라미터를 다 읽은 앱과, 하트비트를 보내는 가짜 FC.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Parameter table given to ConnectAsync; AnswerWriteAsync reuses its length and order as
        /// the count and index of each reply.
        /// </summary>
        private (string Name, float Value)[] _parameters = [];
        private Task _heartbeats = Task.CompletedTask;

        public FakeFc Fc { get; } = FakeFc.Create();
        public MainViewModel Vm { get; private set; } = null!;
        /// <summary>
        /// Set by the test thread and read by the heartbeat loop on another thread, hence volatile;
        /// while true the heartbeat mode byte also carries bit 128, which is how the app learns it
        /// is armed.
        /// </summary>
        public volatile bool Armed;

        public static async Task<Rig> ConnectAsync(params (string Name, float Value)[] parameters)
        {
            var rig = new Rig { _parameters = parameters };
            rig.Vm = TestApp.NewViewModel(new MemoryLinkFactory(rig.Fc.GcsLink));
            rig.Vm.Mode = ConnectionMode.Serial;
            rig.Vm.SerialPort = "fake";
            rig.Vm.SerialBaudRate = "115200";
            // Heartbeats start before connecting so the app sees a live FC from the start; the
            // task is kept so DisposeAsync can await the loop's end.
            rig._heartbeats = rig.BeatAsync();
            await rig.Vm.ConnectCommand.ExecuteAsync(null);
            // Values go out only after the app asks for the list, and each carries the total count
            // and its own index; the test then waits until HasParameters is true and the app is no
            // longer busy.
            await rig.Fc.NextAsync(MavlinkMessageIds.ParamRequestList);
            for (var i = 0; i < parameters.Length; i++)
                rig.Fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(parameters[i].Name, parameters[i].Value, parameters.Length, i));
            await TestApp.Until(() => rig.Vm.HasParameters && !rig.Vm.IsBusy);
            return rig;
        }

        /// <summary>앱이 보낸 PARAM_SET을 받아 그대로 반영했다고 답한다.</summary>
        public async Task<(string Name, float Value)> AnswerWriteAsync()
        {
            var set = await Fc.NextAsync(MavlinkMessageIds.ParamSet);
            var name = set.ReadString(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength);
            var value = set.ReadFloat(MavlinkPayloads.ParamSet.Value);
            // Array.FindIndex gives -1 when the name is not in the table, and that -1 is sent as
            // the index.
            Fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(name, value, _parameters.Length, Array.FindIndex(_parameters, p => p.Name == name)));
            return (name, value);
        }

        private async Task BeatAsync()
        {
            // One heartbeat every 100 ms; Task.Delay is not tied to _stop, so stopping can take up
            // to one interval.
            while (!_stop.IsCancellationRequested)
            {
                Fc.Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat((byte)(Armed ? 128 | 1 : 1), 0));
                await Task.Delay(100);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The heartbeat loop is cancelled and awaited before the FC is disposed, so BeatAsync
            // never sends on a disposed FC.
            await Vm.DisposeAsync();
            _stop.Cancel();
            await _heartbeats;
            await Fc.DisposeAsync();
        }
    }

    [AvaloniaFact]
    public async Task ChoosingFrameTypeCardWritesFrameType()
    {
        await using var rig = await Rig.ConnectAsync(("FRAME_CLASS", 1), ("FRAME_TYPE", 1), ("AHRS_ORIENT", 0), ("COMPASS_ORIENT", 0));
        // The card with option value 0 differs from the current FRAME_TYPE of 1, so choosing it
        // has to produce a write.
        var plus = rig.Vm.Setup.FrameOrientation.TypeGroup.Cards.Single(c => c.Option.Value == 0);
        Assert.False(plus.IsSelected);

        // Started without awaiting so the fake FC can read and answer the PARAM_SET before the
        // command is awaited.
        var choose = plus.Command.ExecuteAsync(null);
        Assert.Equal(("FRAME_TYPE", 0f), await rig.AnswerWriteAsync());
        await choose;

        Assert.True(plus.IsSelected);
        Assert.Equal(0, rig.Vm.FindParameter("FRAME_TYPE")!.Value);
    }

    [AvaloniaFact]
    public async Task ActiveFlightModeSlotFollowsConfiguredModeChannel()
    {
        await using var rig = await Rig.ConnectAsync(("FLTMODE_CH", 5), ("FLTMODE1", 0), ("FLTMODE2", 0), ("FLTMODE3", 2),
            ("FLTMODE4", 2), ("FLTMODE5", 5), ("FLTMODE6", 6));
        // Channels 1–8 all get 1500, then channel 5, the one FLTMODE_CH names, gets 1815; the test
        // expects that to select slot 6 and no other slot to report active.
        var rc = new byte[42];
        for (var channel = 1; channel <= 8; channel++)
            BinaryPrimitives.WriteUInt16LittleEndian(rc.AsSpan(MavlinkPayloads.RcChannels.Channel(channel)), 1500);
        BinaryPrimitives.WriteUInt16LittleEndian(rc.AsSpan(MavlinkPayloads.RcChannels.Channel(5)), 1815);
        rc[MavlinkPayloads.RcChannels.ChannelCount] = 8;

        var flightMode = rig.Vm.Setup.FlightMode;
        // The frame send is handed to Until as its second argument, so the RC frame goes out while
        // the condition is awaited.
        await TestApp.Until(() => flightMode.ActiveSlotNumber == 6, () => rig.Fc.Send(MavlinkMessageIds.RcChannels, rc));
        Assert.Equal([false, false, false, false, false, true], flightMode.Slots.Select(s => s.IsActiveSlot));
    }

    [AvaloniaFact]
    public async Task CurrentCalibrationWritesComputedShunt()
    {
        await using var rig = await Rig.ConnectAsync(("BATT_MONITOR", 4), ("BATT_SHUNT", 2), ("BATT_VOLT_MULT", 1));
        var status = new byte[31];
        // MAVLink SYS_STATUS carries voltage in millivolts and current in 10 mA units, so 16000 is
        // 16 V and 500 is shown as 5 A.
        BinaryPrimitives.WriteUInt16LittleEndian(status.AsSpan(MavlinkPayloads.SysStatus.VoltageBattery), 16000);
        BinaryPrimitives.WriteInt16LittleEndian(status.AsSpan(MavlinkPayloads.SysStatus.CurrentBattery), 500);
        var battery = rig.Vm.Setup.Battery;
        await TestApp.Until(() => battery.Current == 5, () => rig.Fc.Send(MavlinkMessageIds.SysStatus, status));

        // Measured 4 A against a shown 5 A: the expected shunt 2.5 is the old 2 × 5 / 4, and the
        // entry text is cleared after the write.
        battery.MeasuredCurrentText = "4";
        Assert.True(battery.ShowCurrentCalibration);
        var apply = battery.ApplyCurrentCalibrationCommand.ExecuteAsync(null);
        Assert.Equal(("BATT_SHUNT", 2.5f), await rig.AnswerWriteAsync());
        await apply;

        Assert.Equal(2.5, rig.Vm.FindParameter("BATT_SHUNT")!.Value);
        Assert.Empty(battery.MeasuredCurrentText);
    }

    [AvaloniaFact]
    public async Task FailsafeWriteIsRefusedWhileArmed()
    {
        await using var rig = await Rig.ConnectAsync(("FS_CRASH_ANGLE", 60));
        // The armed bit reaches the app only through the next heartbeat, so the test waits for
        // IsArmed before editing.
        rig.Armed = true;
        await TestApp.Until(() => rig.Vm.IsArmed);
        var crashAngle = rig.Vm.Setup.Failsafe.Items.Single(i => i.Name == "FS_CRASH_ANGLE");
        crashAngle.EditText = "45";

        // The command is disabled and the notice shown; calling WriteAsync directly bypasses
        // CanExecute and must still end in an error with the value left at 60.
        Assert.False(crashAngle.WriteCommand.CanExecute(null));
        Assert.True(rig.Vm.Setup.Failsafe.HasArmedWriteNotice);
        await crashAngle.WriteAsync();

        Assert.True(crashAngle.HasError);
        Assert.Equal(60, rig.Vm.FindParameter("FS_CRASH_ANGLE")!.Value);
    }

    [AvaloniaFact]
    public async Task SetupTabOpensWithCardsAndRows()
    {
        await using var rig = await Rig.ConnectAsync(("FRAME_CLASS", 1), ("FRAME_TYPE", 1), ("MOT_THST_HOVER", 0.35f));
        var window = new MainWindow { DataContext = rig.Vm };
        window.Show();
        rig.Vm.SelectedTabIndex = (int)MainTab.Setup;
        // Cards and rows are searched only after the tab is visible and laid out with a nonzero
        // height.
        await TestApp.Until(() => window.GetVisualDescendants().OfType<SetupTab>().Any(t => t.IsEffectivelyVisible && t.Bounds.Height > 0));

        var cards = window.GetVisualDescendants().OfType<ChoiceIconControl>().ToList();
        Assert.Equal(2 + 2 + 8 + 8, cards.Count); // 프레임 클래스·타입, AHRS·나침반 방향
        Assert.Contains(window.GetVisualDescendants().OfType<Border>(), b => b.Classes.Contains("paramRow") && b.Bounds.Height > 0);
        window.Close();
    }
}
