/*
 * Turns MAVLink message IDs into readable labels, falling back to a generic label for IDs the
 * table lacks. Also declares the immutable records that carry a statistics snapshot: per-message
 * counts, rates, last-frame details and the frequency warning flag, plus overall accepted and
 * dropped frame totals.
 */
namespace Fenbetix.Core.Mavlink;

/// <summary>메시지 표에 있는 메시지 ID → 메시지 이름.</summary>
public static class MavlinkMessageNames
{
    /// <summary>
    /// Lookup table only, so the order of entries has no effect. An ID missing here is still
    /// labelled through the fallback in GetName.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = new()
    {
        [0] = "HEARTBEAT",
        [1] = "SYS_STATUS",
        [11] = "SET_MODE",
        [20] = "PARAM_REQUEST_READ",
        [21] = "PARAM_REQUEST_LIST",
        [22] = "PARAM_VALUE",
        [23] = "PARAM_SET",
        [24] = "GPS_RAW_INT",
        [26] = "SCALED_IMU",
        [116] = "SCALED_IMU2",
        [29] = "SCALED_PRESSURE",
        [30] = "ATTITUDE",
        [36] = "SERVO_OUTPUT_RAW",
        [65] = "RC_CHANNELS",
        [74] = "VFR_HUD",
        [76] = "COMMAND_LONG",
        [77] = "COMMAND_ACK",
        [110] = "FILE_TRANSFER_PROTOCOL",
        [241] = "VIBRATION",
        [32] = "LOCAL_POSITION_NED",
        [191] = "MAG_CAL_PROGRESS",
        [192] = "MAG_CAL_REPORT",
        [148] = "AUTOPILOT_VERSION",
        [251] = "NAMED_VALUE_FLOAT",
        [253] = "STATUSTEXT",
    };

    /// <summary>
    /// Never returns null. For example, GetName(30) gives "ATTITUDE", while GetName(117), which has
    /// no entry, gives "MSG 117".
    /// </summary>
    public static string GetName(uint messageId)
        => Names.TryGetValue(messageId, out var name) ? name : $"MSG {messageId}";
}

/// <summary>메시지별 수신 메시지 하나의 표시 항목. 스냅숏 보고에 사용.</summary>
public sealed record MessageItemSnapshot(
    uint MessageId,
    string Name,
    long Count,
    double FrequencyHz,
    DateTimeOffset LastReceivedAt,
    byte LastSystemId,
    byte LastComponentId,
    int LastPayloadLength,
    string LastPayloadHex,
    double? ExpectedHz,
    bool IsFrequencyWarning);

/// <summary>수신된 메시지 수, 발생 빈도, 최근 수신 정보.</summary>
public sealed record MessageStatisticsSnapshot(
    long AcceptedFrames,
    long DroppedFrames,
    double DropRatePercent,
    double BytesPerSecond,
    TimeSpan? HeartbeatInterval,
    IReadOnlyList<MessageItemSnapshot> Messages);
