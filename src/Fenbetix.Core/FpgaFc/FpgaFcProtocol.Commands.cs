/*
 * Runs the flight controller's one-shot commands (reboot, single-motor test, compass and IMU
 * calibration) on top of the shared RunCommandAsync request-and-acknowledge path. Methods that
 * need the FC's follow-up traffic open a Subscribe waiter before sending the command, so frames
 * that arrive right after the acknowledgement are kept. They then pull those frames with
 * NextAsync, whose result is null when a timed wait runs out. Reboot deadlines and the compass
 * timeout are measured on the injected _time clock rather than the wall clock.
 */
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

public sealed partial class FpgaFcProtocol
{
    /// <summary>펌웨어의 나침반 보정 제한(90초)보다 조금 길게 기다린다.</summary>
    private static readonly TimeSpan MagCalTimeout = TimeSpan.FromSeconds(120);

    /// <summary>재부팅 중이라고 볼 HEARTBEAT 공백(HEARTBEAT는 1초마다 온다).</summary>
    private static readonly TimeSpan RebootHeartbeatGap = TimeSpan.FromSeconds(1.5);

    /// <summary>IMU 보정의 COMMAND_ACK는 보정이 끝난 뒤에 온다.</summary>
    private static readonly TimeSpan ImuCalibrationTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// FC를 재부팅한다. HEARTBEAT가 끊겼다가 <see cref="RebootReturnTimeout"/> 안에 다시 오면 true,
    /// 시간이 다 되거나 링크가 닫히면 false다.
    /// </summary>
    public async Task<bool> RebootAsync(FcRebootTarget target, CancellationToken cancellationToken = default)
    {
        // Checked before anything is sent, so an armed vehicle is never sent the reboot command.
        if (IsArmed)
            throw new InvalidOperationException("시동 중에는 FC를 재부팅할 수 없습니다.");
        // Opened before the reboot command so no heartbeat is missed. Heartbeats whose autopilot
        // field is 8, which MAVLink reserves for senders that are not autopilots, are ignored so
        // they cannot hide the gap.
        using var heartbeats = Subscribe(f => f.MessageId == MavlinkMessageIds.Heartbeat
                                              && f.ReadU8(MavlinkPayloads.Heartbeat.Autopilot) != 8);
        try
        {
            await RunCommandAsync("재부팅", MavCommands.PreflightRebootShutdown, cancellationToken, (float)target);
            var deadline = _time.GetUtcNow() + RebootReturnTimeout;
            var gap = false;
            while (_time.GetUtcNow() < deadline)
            {
                // Each wait lasts at most 1.5 s, and a null marks the gap. The first heartbeat
                // after a gap proves the FC came back. Beats at 0 s and 1 s, silence, then a beat
                // at 6.2 s gives true. A stream that never pauses runs to the deadline and gives
                // false.
                var heartbeat = await NextAsync(heartbeats, RebootHeartbeatGap, cancellationToken);
                if (heartbeat is null) gap = true;
                else if (gap) return true;
            }
            return false;
        }
        catch (FpgaFcProtocolException) when (IsLinkClosed)
        {
            // A protocol error while the link is closed, such as the link dropping as the FC
            // restarts, counts as a failed return. With the link still open the exception
            // propagates.
            return false;
        }
    }

    /// <summary>모터 하나를 <paramref name="throttlePercent"/>%로 <paramref name="seconds"/>초 돌린다(DO_MOTOR_TEST).</summary>
    public Task MotorTestAsync(int motor, double throttlePercent, double seconds, CancellationToken cancellationToken) =>
        RunCommandAsync("모터 테스트", MavCommands.DoMotorTest, cancellationToken,
            motor, 0, (float)throttlePercent, (float)seconds, 1);

    /// <summary>
    /// 나침반 보정. 진행(MAG_CAL_PROGRESS)과 자력계 값(SCALED_IMU)을 알리고 MAG_CAL_REPORT로 끝난다.
    /// 취소하면 FC에도 취소를 보낸다.
    /// </summary>
    public async Task<MagCalResult> CalibrateCompassAsync(
        IProgress<MagCalProgressInfo> progress, IProgress<MagVector> samples, CancellationToken cancellationToken)
    {
        // Subscribed before the start command so the first progress frames are kept. SCALED_IMU is
        // included so raw magnetometer samples stream alongside progress.
        using var waiter = Subscribe(f => f.MessageId is MavlinkMessageIds.MagCalProgress
            or MavlinkMessageIds.MagCalReport or MavlinkMessageIds.ScaledImu);
        // p1 = 0 모든 나침반, p2 = 0 다시 시도하지 않음, p3 = 1 끝나면 FC가 저장.
        await RunCommandAsync("나침반 보정", MavCommands.DoStartMagCal, cancellationToken, 0, 0, 1);
        // Started is reported only after the FC accepts the start command.
        progress.Report(MagCalProgressInfo.Started);

        // The 120 s limit counts from after the start is accepted. It is linked with the caller's
        // token, so either one ends the wait.
        using var timeout = new CancellationTokenSource(MagCalTimeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            while (true)
            {
                // There is no per-frame timeout: the loop leaves only through a MAG_CAL_REPORT or
                // cancellation of the linked token.
                var frame = await NextAsync(waiter, Timeout.InfiniteTimeSpan, linked.Token);
                switch (frame!.MessageId)
                {
                    case MavlinkMessageIds.MagCalProgress:
                        progress.Report(MagCalProgressInfo.Decode(frame));
                        break;
                    case MavlinkMessageIds.ScaledImu:
                        samples.Report(new MagVector(frame.ReadI16(MavlinkPayloads.ScaledImu.XMag),
                            frame.ReadI16(MavlinkPayloads.ScaledImu.YMag), frame.ReadI16(MavlinkPayloads.ScaledImu.ZMag)));
                        break;
                    case MavlinkMessageIds.MagCalReport:
                        // MAG_CAL_SUCCESS = 4.
                        return new MagCalResult(
                            frame.ReadU8(MavlinkPayloads.MagCalReport.CalStatus) == 4,
                            frame.ReadFloat(MavlinkPayloads.MagCalReport.OfsX),
                            frame.ReadFloat(MavlinkPayloads.MagCalReport.OfsY),
                            frame.ReadFloat(MavlinkPayloads.MagCalReport.OfsZ),
                            frame.ReadFloat(MavlinkPayloads.MagCalReport.Fitness),
                            frame.ReadU8(MavlinkPayloads.MagCalReport.Autosaved) != 0);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and the timeout land here, and the FC is told to cancel in
            // either case. Caller cancellation then rethrows as OperationCanceledException, and a
            // timeout becomes a protocol exception.
            var (system, component) = Target;
            await SendQuietlyAsync(MavlinkMessageIds.CommandLong,
                MavlinkRequests.CommandLong(system, component, MavCommands.DoCancelMagCal));
            cancellationToken.ThrowIfCancellationRequested();
            throw new FpgaFcProtocolException($"나침반 보정이 {MagCalTimeout.TotalSeconds:0}초 안에 끝나지 않았습니다.");
        }
    }

    /// <summary>
    /// IMU 보정(PREFLIGHT_CALIBRATION). 자이로는 p1 = 1, 가속도는 p5 = 4(한 자세 간단 보정), 수평은 p5 = 2다.
    /// FC가 받아들이지 않으면 <see cref="FpgaFcProtocolException"/>이다.
    /// </summary>
    public Task CalibrateImuAsync(ImuCalibrationKind kind, CancellationToken cancellationToken)
    {
        // Gyro sends only p1 = 1 and Accel only p5 = 4. Every other kind sends both p1 = 1 and p5
        // = 2, so the gyro is calibrated as well.
        var (gyro, accel) = kind switch
        {
            ImuCalibrationKind.Gyro => (1f, 0f),
            ImuCalibrationKind.Accel => (0f, 4f),
            _ => (1f, 2f),
        };
        // The 30 s reply timeout replaces the default because the acknowledgement comes only after
        // calibration finishes.
        return RunCommandAsync("IMU 보정", MavCommands.PreflightCalibration, cancellationToken,
            p1: gyro, p5: accel, replyTimeout: ImuCalibrationTimeout);
    }
}
