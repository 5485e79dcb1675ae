/*
 * Tests the calibration view models while the test itself plays the flight controller at the far
 * end of a FakeFc link. ConnectedAsync hands fc.GcsLink to the app through MemoryLinkFactory,
 * keeps heartbeats flowing and answers the automatic parameter list request. Each test then starts
 * a command without awaiting it, waits for the app's outgoing frame with fc.NextAsync, and sends
 * the FC's reply. It awaits the command only after that reply.
 */
using System.Buffers.Binary;
using Avalonia.Headless.XUnit;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.Calibration;

/// <summary>보정 뷰모델 — 앱이 메모리 링크로 연결하고, 테스트가 그 끝에서 FC 역할을 한다.</summary>
public class CalibrationViewModelTests
{
    /// <summary>연결하고 하트비트를 보내며 자동 파라미터 읽기에 답한다.</summary>
    private static async Task<(MainViewModel Vm, FakeFc Fc)> ConnectedAsync(params (string Name, float Value)[] parameters)
    {
        FakeFc fc = FakeFc.Create();
        // MemoryLinkFactory ignores the endpoint and always returns fc.GcsLink, so the port name
        // and baud rate do not pick the link.
        MainViewModel vm = new(new MemoryLinkFactory(fc.GcsLink), ParameterMetadataTable.LoadEmbedded(), null, TestApp.NewSettings())
        {
            Mode = ConnectionMode.Serial, // 팩토리를 거쳐 여는 것은 직렬 링크뿐이다.
            SerialPort = "memory",
            SerialBaudRate = "115200",
        };
        await vm.ConnectCommand.ExecuteAsync(null);
        _ = Task.Run(async () =>
        {
            // One HEARTBEAT goes out at once, then one every 300 ms, 100 in all (about 30 s),
            // because the delay sits in the increment step. The task is never awaited.
            for (int i = 0; i < 100; i++, await Task.Delay(300))
                fc.Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(0, 0));
        });
        await AnswerParameterListAsync(fc, parameters);
        // Until polls 500 times, 20 ms apart, so this fails after about 10 s if the answered list
        // never shows up as parameters.
        await TestApp.Until(() => vm.HasParameters && !vm.IsBusy);
        return (vm, fc);
    }

    /// <summary>
    /// Waits for the next PARAM_REQUEST_LIST and sends one PARAM_VALUE per pair, each with the
    /// total count and its own index (three pairs: count 3, indexes 0, 1, 2). The tests also use it
    /// to answer the list request that follows a calibration.
    /// </summary>
    private static async Task AnswerParameterListAsync(FakeFc fc, params (string Name, float Value)[] parameters)
    {
        await fc.NextAsync(MavlinkMessageIds.ParamRequestList);
        for (int i = 0; i < parameters.Length; i++)
            fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(parameters[i].Name, parameters[i].Value, parameters.Length, i));
    }

    private static async Task<MavlinkFrame> NextCommandAsync(FakeFc fc, ushort command)
    {
        while (true)
        {
            MavlinkFrame frame = await fc.NextAsync(MavlinkMessageIds.CommandLong);
            if (frame.ReadU16(MavlinkPayloads.CommandLong.Command) == command) return frame;
        }
    }

    /// <summary>RC1이 <paramref name="pwm"/>인 RC_CHANNELS를 화면에 닿을 때까지 보낸다.</summary>
    private static Task SendRc1Async(FakeFc fc, RadioCalibrationViewModel radio, ushort pwm)
    {
        // A 42-byte RC_CHANNELS payload with channel count 1. Only channel 1 is set, and every
        // other byte stays zero.
        var payload = new byte[42];
        payload[MavlinkPayloads.RcChannels.ChannelCount] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.RcChannels.Channel(1)), pwm);
        // The frame is sent again on every poll until the first channel row shows pwm, so no
        // single frame has to be handled.
        return TestApp.Until(() => radio.Channels[0].CurrentPwm == pwm, () => fc.Send(MavlinkMessageIds.RcChannels, payload));
    }

    [AvaloniaFact]
    public async Task RadioCalibrationWritesMinTrimMaxFromCapturedChannels()
    {
        var (vm, fc) = await ConnectedAsync(("RC1_MIN", 1100), ("RC1_TRIM", 1500), ("RC1_MAX", 1900));
        await using var _ = vm;
        await using var __ = fc;
        RadioCalibrationViewModel radio = vm.RadioCalibration;

        // The center is captured at 1510, then the stick moves to 1020 and 1990. The assertion
        // below expects these as TRIM, MIN and MAX, in place of 1500, 1100 and 1900.
        radio.StartCalibrationCommand.Execute(null);
        await SendRc1Async(fc, radio, 1510);
        radio.CaptureCenterCommand.Execute(null);
        await SendRc1Async(fc, radio, 1020);
        await SendRc1Async(fc, radio, 1990);
        radio.FinishCalibrationCommand.Execute(null);

        // Not awaited yet, because the three PARAM_SET writes are answered below first.
        Task save = radio.SaveCalibrationCommand.ExecuteAsync(null);
        var written = new List<(string, float)>();
        for (int i = 0; i < 3; i++) // RC2~8은 움직이지 않아 쓰지 않는다.
        {
            MavlinkFrame set = await fc.NextAsync(MavlinkMessageIds.ParamSet);
            string name = set.ReadString(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength);
            float value = set.ReadFloat(MavlinkPayloads.ParamSet.Value);
            fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(name, value, 3, i));
            written.Add((name, value));
        }
        await save;

        Assert.Equal([("RC1_MIN", 1020f), ("RC1_TRIM", 1510f), ("RC1_MAX", 1990f)], written);
        Assert.True(radio.HasSavedParameters);
    }

    /// <summary>나침반 보정을 시작하고, FC로서 받아들인 뒤 진행률을 한 번 보낸다.</summary>
    private static async Task<Task> StartCompassAsync(FakeFc fc, CompassCalibrationViewModel compass, byte percent)
    {
        // Accepts DO_START_MAG_CAL, then sends one MAG_CAL_PROGRESS whose only nonzero byte is the
        // percent. The run task is returned unawaited so the caller can answer later messages.
        Task run = compass.StartCommand.ExecuteAsync(null);
        await NextCommandAsync(fc, MavCommands.DoStartMagCal);
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.DoStartMagCal, MavResult.Accepted));
        var progress = new byte[MavlinkPayloads.MagCalProgress.Length];
        progress[MavlinkPayloads.MagCalProgress.CompletionPct] = percent;
        fc.Send(MavlinkMessageIds.MagCalProgress, progress);
        return run;
    }

    [AvaloniaFact]
    public async Task CompassCalibrationShowsProgressAndResult()
    {
        var (vm, fc) = await ConnectedAsync(("COMPASS_OFS_X", 0));
        await using var _ = vm;
        await using var __ = fc;
        CompassCalibrationViewModel compass = vm.CompassCalibration;

        Task run = await StartCompassAsync(fc, compass, percent: 50);
        // A 22-byte SCALED_IMU with only the X magnetometer field set, to 200. The test expects it
        // to become one point-cloud point.
        var imu = new byte[22];
        BinaryPrimitives.WriteInt16LittleEndian(imu.AsSpan(MavlinkPayloads.ScaledImu.XMag), 200);
        fc.Send(MavlinkMessageIds.ScaledImu, imu);
        await TestApp.Until(() => compass.ProgressPercent == 50 && compass.PointCloud.Count == 1);

        // Only the X offset (12), the status byte (4) and autosaved (1) are set. The assertions
        // below expect a success showing offset X 12.
        var report = new byte[MavlinkPayloads.MagCalReport.Length];
        BinaryPrimitives.WriteSingleLittleEndian(report.AsSpan(MavlinkPayloads.MagCalReport.OfsX), 12);
        report[MavlinkPayloads.MagCalReport.CalStatus] = 4;
        report[MavlinkPayloads.MagCalReport.Autosaved] = 1;
        fc.Send(MavlinkMessageIds.MagCalReport, report);
        // The app asks for the list again after the report. OffsetX then shows the answered 12
        // with three decimals, as 12.000.
        await AnswerParameterListAsync(fc, ("COMPASS_OFS_X", 12));
        await run;

        Assert.True(compass.LastSucceeded);
        Assert.StartsWith("보정 끝 — 오프셋 X 12", compass.ResultMessage);
        Assert.Equal("12.000", compass.OffsetX);
    }

    [AvaloniaFact]
    public async Task CompassCalibrationCancelSendsCancelToFc()
    {
        var (vm, fc) = await ConnectedAsync(("COMPASS_OFS_X", 0));
        await using var _ = vm;
        await using var __ = fc;
        CompassCalibrationViewModel compass = vm.CompassCalibration;

        Task run = await StartCompassAsync(fc, compass, percent: 10);
        await TestApp.Until(() => compass.ProgressPercent == 10); // FC가 보정을 시작했다
        // Cancel comes only after progress reached the view model. The app must then send
        // DO_CANCEL_MAG_CAL, and run ends with no ack from this side.
        compass.CancelCommand.Execute(null);

        await NextCommandAsync(fc, MavCommands.DoCancelMagCal);
        await run;
        Assert.False(compass.IsCalibrating);
        Assert.Equal("취소했습니다.", compass.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task ImuCalibrationAcceptedShowsDone()
    {
        var (vm, fc) = await ConnectedAsync(("INS_GYROFFS_X", 0));
        await using var _ = vm;
        await using var __ = fc;
        ImuCalibrationViewModel imu = vm.ImuCalibration;

        Task run = imu.CalibrateGyroCommand.ExecuteAsync(null);
        MavlinkFrame command = await NextCommandAsync(fc, MavCommands.PreflightCalibration);
        Assert.Equal(1f, command.ReadFloat(MavlinkPayloads.CommandLong.Param1));
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.PreflightCalibration, MavResult.Accepted));
        await AnswerParameterListAsync(fc, ("INS_GYROFFS_X", 0.01f));
        await run;

        Assert.False(imu.HasError);
        Assert.Equal("자이로 보정 끝.", imu.ResultText);
    }

    [AvaloniaFact]
    public async Task ImuCalibrationRejectedShowsFailure()
    {
        var (vm, fc) = await ConnectedAsync(("INS_GYROFFS_X", 0));
        await using var _ = vm;
        await using var __ = fc;
        ImuCalibrationViewModel imu = vm.ImuCalibration;

        Task run = imu.CalibrateAccelCommand.ExecuteAsync(null);
        await NextCommandAsync(fc, MavCommands.PreflightCalibration);
        // On Denied, the run ends without any parameter list being answered, unlike the accepted
        // case.
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.PreflightCalibration, MavResult.Denied));
        await run;

        Assert.True(imu.HasError);
        Assert.StartsWith("가속도 보정 실패", imu.ResultText);
    }
}
