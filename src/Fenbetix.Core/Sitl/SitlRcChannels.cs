/*
 * Builds the sixteen raw SBUS channel values sent to SITL from stick positions, an arm switch and
 * a mode slot, using fixed channel indices. Every input passes through SbusFrame.MicrosecondsToRaw
 * after clamping, and channels without an assignment are held at center.
 */
using System.Linq;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// SBUS 채널 배치 — Roll·Pitch·Throttle·Yaw·Arm·Mode 순서다.
/// </summary>
public static class SitlRcChannels
{
    public const int Roll = 0;
    public const int Pitch = 1;
    public const int Throttle = 2;
    public const int Yaw = 3;
    public const int Arm = 4;
    public const int Mode = 5;

    public const double StickMin = 1050.0;
    public const double StickMax = 1950.0;
    public const double StickCenter = 1500.0;
    public const double ArmLow = 1050.0;
    public const double ArmHigh = 1950.0;

    /// <summary>모드 슬롯 1~6의 CH6 마이크로초.</summary>
    public static readonly IReadOnlyList<double> ModeSlotMicroseconds =
        [1165.0, 1295.0, 1425.0, 1555.0, 1685.0, 1815.0];

    public static readonly IReadOnlyList<string> DefaultModeNames =
        ["Stabilize", "Stabilize", "AltHold", "AltHold", "Loiter", "Loiter"];

    /// <summary>프레임 전송 간격(<see cref="SbusFrame"/>).</summary>
    public static readonly TimeSpan SendPeriod = TimeSpan.FromMilliseconds(10);

    /// <summary>
    /// 스틱은 지정 범위(1050~1950) 안으로 막고, 나머지 채널은 중앙값이다.
    /// </summary>
    public static int[] ToRaw(double roll, double pitch, double throttle, double yaw, bool armHigh, int modeSlot)
    {
        var channels = new int[SbusFrame.ChannelCount];
        // Center 1500µs converts to raw 992, so the unassigned channels 6..15 sit at mid-stick.
        Array.Fill(channels, SbusFrame.MicrosecondsToRaw(StickCenter));

        // Sticks are clamped before conversion; for example 2000µs becomes 1950µs, which gives raw
        // 992+450/0.625=1712.
        channels[Roll] = SbusFrame.MicrosecondsToRaw(Clamp(roll));
        channels[Pitch] = SbusFrame.MicrosecondsToRaw(Clamp(pitch));
        channels[Throttle] = SbusFrame.MicrosecondsToRaw(Clamp(throttle));
        channels[Yaw] = SbusFrame.MicrosecondsToRaw(Clamp(yaw));
        channels[Arm] = SbusFrame.MicrosecondsToRaw(armHigh ? ArmHigh : ArmLow);
        // An out-of-range slot is clamped to 1..6 rather than rejected; for example slot 0 uses
        // slot 1, 1165µs, which gives raw 992-335/0.625=456.
        channels[Mode] = SbusFrame.MicrosecondsToRaw(
            ModeSlotMicroseconds[Math.Clamp(modeSlot, 1, ModeSlotMicroseconds.Count) - 1]);
        return channels;
    }

    private static double Clamp(double us) => Math.Clamp(us, StickMin, StickMax);
}
