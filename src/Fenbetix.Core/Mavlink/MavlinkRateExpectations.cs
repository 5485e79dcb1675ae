namespace Fenbetix.Core.Mavlink;

/// <summary>메시지별 기대 수신 빈도(Hz). 실제 빈도가 기대값의 50% 미만이면 경고한다.</summary>
public static class MavlinkRateExpectations
{
    private static readonly Dictionary<uint, double> ExpectedHzTable = new()
    {
        [0] = 1,    // HEARTBEAT
        [1] = 2,    // SYS_STATUS
        [24] = 5,   // GPS_RAW_INT
        [26] = 18,  // SCALED_IMU
        [116] = 14, // SCALED_IMU2
        [29] = 2,   // SCALED_PRESSURE
        [30] = 10,  // ATTITUDE
        [36] = 10,  // SERVO_OUTPUT_RAW
        [65] = 10,  // RC_CHANNELS
        [74] = 10,  // VFR_HUD
        [241] = 2,  // VIBRATION
        [32] = 5,   // LOCAL_POSITION_NED
        [251] = 6,  // NAMED_VALUE_FLOAT
    };

    public static double? GetExpectedRate(uint messageId) =>
        ExpectedHzTable.TryGetValue(messageId, out var hz) ? hz : null;

    /// <summary>
    /// 비행체 구성에 따라 오지 않을 수 있는 메시지다. 수신 횟수가 0이면 경고하지 않는다.
    /// </summary>
    public static bool IsConditional(uint messageId) => messageId is MavlinkMessageIds.GpsRawInt or MavlinkMessageIds.ScaledPressure or MavlinkMessageIds.LocalPositionNed or MavlinkMessageIds.ScaledImu2;

    /// <summary>실제 Hz가 기대값의 50% 미만인지 확인한다.</summary>
    public static bool IsFrequencyWarning(uint messageId, double actualHz, long count)
    {
        // Messages not in the table never warn.
        if (!ExpectedHzTable.TryGetValue(messageId, out var expected)) return false;
        if (IsConditional(messageId) && count == 0) return false;
        // For example, HEARTBEAT expects 1 Hz and warns below 0.5 Hz. ATTITUDE expects 10 Hz and
        // warns below 5 Hz.
        return actualHz < expected * 0.5;
    }
}
