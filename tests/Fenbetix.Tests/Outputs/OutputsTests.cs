/*
 * Exercises the Outputs tab against a FakeFc. Session connects a MainViewModel through a
 * MemoryLinkFactory, keeps heartbeats flowing from a background loop and answers the automatic
 * parameter read with a fixed motor parameter set. Tests then act as the FC: they wait for the
 * next PARAM_SET or COMMAND_LONG and reply. For that reason commands are started without await and
 * awaited only after the reply has been sent. The tests cover settings validation and writes,
 * motor-test limits and refusals, the sequence confirm and stop, SERVO_OUTPUT_RAW monitoring,
 * frame layout and the tab's rows.
 */
using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Outputs;

public class OutputsTests
{
    /// <summary>
    /// Parameters the fake FC reports on connect; EchoParamSetAsync takes its count and indices
    /// from this list. FRAME_CLASS 1 with FRAME_TYPE 1 gives the quad X layout checked later.
    /// </summary>
    private static readonly (string Name, float Value)[] FcParameters =
    [
        ("FRAME_CLASS", 1), ("FRAME_TYPE", 1), ("MOT_PWM_MIN", 1000), ("MOT_PWM_MAX", 2000), ("MOT_SPIN_ARM", 0.1f),
        ("MOT_PWM_TYPE", 0), ("MOT_BRUSH_HZ", 16000), ("MOT_THST_HOVER", 0.35f),
    ];

    /// <summary>가짜 FC에 직렬로 붙은 앱. FC는 하트비트를 계속 보내고 자동 파라미터 읽기에 답한다.</summary>
    private sealed class Session : IAsyncDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Stays completed until ConnectedAsync starts the loop, so DisposeAsync can await it
        /// either way.
        /// </summary>
        private Task _heartbeats = Task.CompletedTask;

        public FakeFc Fc { get; } = FakeFc.Create();

        public MainViewModel Vm { get; }

        public OutputsViewModel Outputs => Vm.Outputs;

        /// <summary>
        /// Private because sessions are only made through ConnectedAsync, which also starts the
        /// heartbeats and feeds the parameters.
        /// </summary>
        private Session() => Vm = new MainViewModel(
            new MemoryLinkFactory(Fc.GcsLink), ParameterMetadataTable.LoadEmbedded(), null, TestApp.NewSettings())
        {
            Mode = ConnectionMode.Serial,
            SerialPort = "fake",
            SerialBaudRate = "115200",
        };

        public static async Task<Session> ConnectedAsync(float frameClass = 1)
        {
            // Copies the list with only FRAME_CLASS replaced, so a test can choose another frame.
            var parameters = FcParameters.Select(p => p.Name == "FRAME_CLASS" ? p with { Value = frameClass } : p).ToArray();
            var session = new Session();
            // Sends a heartbeat every 200 ms for the whole test, checking the stop token before
            // each send.
            session._heartbeats = Task.Run(async () =>
            {
                while (!session._stop.IsCancellationRequested)
                {
                    session.Fc.Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(0, 0));
                    await Task.Delay(200);
                }
            });
            await session.Vm.ConnectCommand.ExecuteAsync(null);
            Assert.True(session.Vm.IsConnected);
            // Waits for the app's automatic PARAM_REQUEST_LIST, then answers with every parameter,
            // each carrying the total count and its own index.
            await session.Fc.NextAsync(MavlinkMessageIds.ParamRequestList);
            for (var i = 0; i < parameters.Length; i++)
                session.Fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(parameters[i].Name, parameters[i].Value, parameters.Length, i));
            // Returns only once the parameters are loaded and the app is idle, so every test
            // starts from a settled table.
            await TestApp.Until(() => session.Vm.HasParameters && !session.Vm.IsBusy);
            return session;
        }

        /// <summary>FC가 받은 PARAM_SET을 그대로 되돌려 준다.</summary>
        public async Task<string> EchoParamSetAsync()
        {
            var set = await Fc.NextAsync(MavlinkMessageIds.ParamSet);
            var name = set.ReadString(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength);
            // The index is looked up in the base list, so FindIndex gives -1 for a name that is
            // not in it.
            var index = Array.FindIndex(FcParameters, p => p.Name == name);
            Fc.Send(MavlinkMessageIds.ParamValue,
                FakeFc.ParamValue(name, set.ReadFloat(MavlinkPayloads.ParamSet.Value), FcParameters.Length, index));
            return name;
        }

        public async ValueTask DisposeAsync()
        {
            // Stops and awaits the heartbeat loop before disposing the view model and the fake, so
            // no heartbeat is sent during disposal.
            _stop.Cancel();
            await _heartbeats;
            await Vm.DisposeAsync();
            await Fc.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds a STATUSTEXT payload at severity 4 with the given text.
    /// </summary>
    private static byte[] StatusText(string text)
    {
        var payload = new byte[MavlinkPayloads.StatusText.Length];
        payload[MavlinkPayloads.StatusText.Severity] = 4;
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(MavlinkPayloads.StatusText.Text, MavlinkPayloads.StatusText.TextLength), text);
        return payload;
    }

    [AvaloniaFact]
    public async Task OutputSettingsAreValidatedThenWritten()
    {
        await using var session = await Session.ConnectedAsync();
        var outputs = session.Outputs;
        Assert.Equal(1000, outputs.PwmMin);

        // 2100 is above MOT_PWM_MAX 2000, so the write stops with a validation error.
        outputs.PwmMin = 2100;
        await outputs.WriteOutputSettingsCommand.ExecuteAsync(null);
        Assert.Equal("MOT_PWM_MIN은 MOT_PWM_MAX보다 작아야 합니다.", outputs.WriteSettingsError);

        // Only MOT_PWM_MIN and MOT_THST_HOVER differ from the FC values; they are expected in that
        // order, each echoed before the next one is checked.
        outputs.PwmMin = 1100;
        outputs.ThstHover = 0.4;
        // Not awaited yet: the test must answer each PARAM_SET as the FC while the command runs.
        var write = outputs.WriteOutputSettingsCommand.ExecuteAsync(null);
        Assert.Equal("MOT_PWM_MIN", await session.EchoParamSetAsync());
        Assert.Equal("MOT_THST_HOVER", await session.EchoParamSetAsync());
        await write;

        Assert.Null(outputs.WriteSettingsError);
        Assert.Contains("MOT_PWM_MIN, MOT_THST_HOVER", outputs.WriteSettingsStatus);
        // The echoed PARAM_VALUE updates the stored MOT_PWM_MIN to 1100.
        Assert.Equal(1100, session.Vm.FindParameter("MOT_PWM_MIN")!.Value);
    }

    [AvaloniaFact]
    public async Task MotorTestRunsWithinLimitsAndShowsTheFcRefusal()
    {
        await using var session = await Session.ConnectedAsync();
        var outputs = session.Outputs;
        // Motor tests stay blocked until removing the props has been confirmed.
        Assert.False(outputs.CanRunMotorTest);
        outputs.IsPropsRemovedConfirmed = true;
        // Setting 80 % and 9 s is clamped to the limits of 50 % and 5 s.
        outputs.TestThrottlePercent = 80;
        outputs.TestDurationSeconds = 9;
        Assert.Equal((50.0, 5.0), (outputs.TestThrottlePercent, outputs.TestDurationSeconds));
        outputs.TestDurationSeconds = OutputsViewModel.MinTestDurationSeconds;

        var run = outputs.RunMotorTestCommand.ExecuteAsync(2);
        var command = await session.Fc.NextAsync(MavlinkMessageIds.CommandLong);
        Assert.Equal(MavCommands.DoMotorTest, command.ReadU16(MavlinkPayloads.CommandLong.Command));
        // Params 1–4 of the COMMAND_LONG: motor 2, throttle type 0 (percent), 50 % and the minimum
        // duration of 0.5 s.
        Assert.Equal([2f, 0f, 50f, 0.5f], Enumerable.Range(1, 4).Select(n => command.ReadFloat(MavlinkPayloads.CommandLong.Param(n))));
        session.Fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.DoMotorTest, MavResult.Accepted));
        await run;
        Assert.StartsWith("모터 2 테스트 완료", outputs.MotorTestStatusMessage);

        run = outputs.RunMotorTestCommand.ExecuteAsync(5);
        await session.Fc.NextAsync(MavlinkMessageIds.CommandLong);
        // The STATUSTEXT is sent before the failed ack, and the error message must quote it as the
        // FC's reason.
        session.Fc.Send(MavlinkMessageIds.StatusText, StatusText("Motor test refused: motor 5 not in frame"));
        session.Fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.DoMotorTest, MavResult.Failed));
        await run;
        // On a refusal the status message is cleared and only the error is shown.
        Assert.Null(outputs.MotorTestStatusMessage);
        Assert.EndsWith("FC 이유: \"Motor test refused: motor 5 not in frame\"", outputs.MotorTestErrorMessage);
    }

    [AvaloniaFact]
    public async Task SequenceAsksFirstAndStopsWhenTold()
    {
        await using var session = await Session.ConnectedAsync();
        var outputs = session.Outputs;
        outputs.IsPropsRemovedConfirmed = true;
        // A request only shows the confirmation; cancelling hides it again.
        outputs.RequestSequentialMotorTestCommand.Execute(null);
        Assert.True(outputs.IsConfirmingSequence);
        outputs.CancelSequenceConfirmCommand.Execute(null);
        Assert.False(outputs.IsConfirmingSequence);

        outputs.RequestSequentialMotorTestCommand.Execute(null);
        // Running after the confirmation sends its first command for motor 1.
        var sequence = outputs.RunSequentialMotorTestCommand.ExecuteAsync(null);
        var first = await session.Fc.NextAsync(MavlinkMessageIds.CommandLong);
        Assert.Equal(1f, first.ReadFloat(MavlinkPayloads.CommandLong.Param(1)));
        session.Fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.DoMotorTest, MavResult.Accepted));
        // Stopping after the first motor's ack ends the sequence at motor 1 of 4, which is
        // reported in the error message.
        outputs.StopSequentialMotorTestCommand.Execute(null);
        await sequence;

        Assert.False(outputs.IsSequenceRunning);
        Assert.StartsWith("순서 돌리기를 모터 1/4에서 멈췄습니다.", outputs.MotorTestErrorMessage);
    }

    [AvaloniaFact]
    public async Task MonitorFollowsServoOutputRawByFrame()
    {
        await using var session = await Session.ConnectedAsync();
        var outputs = session.Outputs;
        Assert.Equal(("쿼드 X", 4), (outputs.CurrentLayout.DisplayName, outputs.MotorTestCount));
        Assert.False(outputs.HasReceivedServoOutputs);

        var servo = new byte[MavlinkPayloads.ServoOutputRaw.Length];
        // Outputs 1, 3 and 4 are set to 1000 µs, output 2 to 1500 µs and output 9 to 1200 µs; all
        // others stay 0.
        foreach (var n in new[] { 1, 3, 4 })
            BinaryPrimitives.WriteUInt16LittleEndian(servo.AsSpan(MavlinkPayloads.ServoOutputRaw.Servo(n)), 1000);
        BinaryPrimitives.WriteUInt16LittleEndian(servo.AsSpan(MavlinkPayloads.ServoOutputRaw.Servo(2)), 1500);
        BinaryPrimitives.WriteUInt16LittleEndian(servo.AsSpan(MavlinkPayloads.ServoOutputRaw.Servo(9)), 1200);
        // Resends the frame up to 100 times, 50 ms apart, until output 2 reads 1500, so the wait
        // is bounded at about 5 s.
        for (int i = 0; i < 100 && outputs.MotorChannels[1].RawValue != 1500; i++)
        {
            session.Fc.Send(MavlinkMessageIds.ServoOutputRaw, servo);
            await Task.Delay(50);
        }

        Assert.True(outputs.HasReceivedServoOutputs);
        Assert.Equal(("출력 2", "1500 µs"), (outputs.MotorChannels[1].Name, outputs.MotorChannels[1].ValueDisplay));
        // 1500 µs between MOT_PWM_MIN 1000 and MOT_PWM_MAX 2000 is 50 %.
        Assert.Equal(50, outputs.MotorChannels[1].Percent);
        // Servo 9 shows up as the first PlServo channel.
        Assert.Equal("1200 µs", outputs.PlServoChannels[0].ValueDisplay);
        // Output 5 received 0 and is shown as off.
        Assert.Equal("꺼짐", outputs.MotorChannels[4].ValueDisplay);
    }

    [AvaloniaFact]
    public async Task FrameClassOtherThanQuadOrHexaShowsNoLayout()
    {
        // FRAME_CLASS 3 must give a layout that is not known.
        await using var session = await Session.ConnectedAsync(frameClass: 3);
        Assert.False(session.Outputs.CurrentLayout.IsKnown);
    }

    [AvaloniaFact]
    public async Task OutputsTabOpensWithItsRows()
    {
        await using var session = await Session.ConnectedAsync();
        var window = new MainWindow { DataContext = session.Vm };
        window.Show();
        session.Vm.SelectedTabIndex = (int)MainTab.Outputs;
        // Layout runs after the tab is selected, so the Outputs tab is realized and visible.
        window.UpdateLayout();

        var tab = window.GetVisualDescendants().OfType<OutputsTab>().Single();
        Assert.True(tab.IsEffectivelyVisible);
        var motorList = tab.FindControl<ItemsControl>("MotorList")!;
        // The motor list realizes 8 rows, more than the quad's 4 test motors.
        Assert.Equal(8, motorList.GetRealizedContainers().Count());
        Assert.Contains(motorList.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "출력 1");
        window.Close();
    }
}
