using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// FC 시스템 전원 — 표준 <c>SYS_STATUS</c>(1) 풀이.
///
/// "센서 없음"(present=0)과 "비활성화"(enabled=0) vs "비정상"(health=0)를 구별.
/// 세 비트마스크가 모두 all-ones 이면 SensorBitsKnown=false → 모든 StateOf 호출이 Unknown.
/// </summary>
public sealed record FcSystemStatus(
    uint Present,
    uint Enabled,
    uint Health,
    ushort VoltageMillivolts,
    short CurrentCentiamps,
    sbyte RemainingPercent,
    DateTimeOffset ReceivedAt)
{
    /// <summary>
    /// False while all three bitmasks hold the all-ones sentinel; then
    /// <see cref="StateOf"/> returns Unknown.
    /// </summary>
    public bool SensorBitsKnown
        => Present != uint.MaxValue
           || Enabled != uint.MaxValue
           || Health != uint.MaxValue;

    /// <summary>Present / Enabled / Health 비트로 센서 상태를 유도.</summary>
    public FcSensorState StateOf(FcSensor sensor)
    {
        // Sentinel: firmware 가 채널을 보고 못 한 경우.
        if (!SensorBitsKnown)
            return FcSensorState.Unknown;

        // The enum value is the sensor's bit. The checks run in this order, so a present but
        // disabled sensor reports Disabled whatever its health bit says.
        var bit = (uint)sensor;
        if ((Present & bit) == 0)
            return FcSensorState.Absent;
        if ((Enabled & bit) == 0)
            return FcSensorState.Disabled;
        if ((Health & bit) == 0)
            return FcSensorState.Unhealthy;
        return FcSensorState.Healthy;
    }

    /// <summary>sensor 하드웨어 장착 여부. bit 알려진 후에만 유효.</summary>
    public bool? IsPresent(FcSensor sensor)
        => SensorBitsKnown ? (Present & (uint)sensor) != 0 : null;

    /// <summary>firmware 가 보고한 정상 bit — present 와 별도.</summary>
    public bool? IsHealthy(FcSensor sensor)
        => SensorBitsKnown ? (Health & (uint)sensor) != 0 : null;

    /// <summary>전압 V (mV / 1000.0).</summary>
    public double Volts => VoltageMillivolts / 1000.0;

    /// <summary>전압 유효 여부 — 0xFFFF(not reported)이면 false.</summary>
    public bool HasVoltage => VoltageMillivolts != 0xFFFF;

    /// <summary>
    /// True when the sensor bits are known and the battery is present but
    /// disabled, with no voltage reading.
    /// </summary>
    public bool IsBatteryDisconnected
        => SensorBitsKnown
           && (Present & (uint)FcSensor.Battery) != 0
           && (Enabled & (uint)FcSensor.Battery) == 0
           && !HasVoltage;

    /// <summary>전류 A. 음수 (not reported) → null.</summary>
    public double? Amps
        => CurrentCentiamps >= 0 ? CurrentCentiamps / 100.0 : null;

    /// <summary>배터리 잔량 %. 음수 (not estimated) → null.</summary>
    public int? Remaining
        => RemainingPercent >= 0 ? RemainingPercent : null;

    /// <summary>Parse <c>SYS_STATUS</c> (1); null for any other message id.</summary>
    public static FcSystemStatus? FromFrame(MavlinkFrame frame, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Any other message id gives null instead of misreading the payload.
        if (frame.MessageId != MavlinkMessageIds.SysStatus)
            return null;
        // Raw values are kept, sentinels included, and resolved by the properties. Current 1250
        // gives 12.5 A, and -1 gives null. ReceivedAt is the caller's time, which Fresh compares
        // against.
        return new FcSystemStatus(
            Present: frame.ReadU32(MavlinkPayloads.SysStatus.SensorsPresent),
            Enabled: frame.ReadU32(MavlinkPayloads.SysStatus.SensorsEnabled),
            Health: frame.ReadU32(MavlinkPayloads.SysStatus.SensorsHealth),
            VoltageMillivolts: frame.ReadU16(MavlinkPayloads.SysStatus.VoltageBattery),
            CurrentCentiamps: frame.ReadI16(MavlinkPayloads.SysStatus.CurrentBattery),
            RemainingPercent: frame.ReadI8(MavlinkPayloads.SysStatus.BatteryRemaining),
            ReceivedAt: now);
    }

    /// <summary>
    /// <paramref name="status"/> when it is not stale at <paramref name="now"/>,
    /// else null.
    /// </summary>
    public static FcSystemStatus? Fresh(FcSystemStatus? status, DateTimeOffset now)
        => status is { } s && !TelemetryFreshness.IsStale(s.ReceivedAt, now) ? s : null;
}
