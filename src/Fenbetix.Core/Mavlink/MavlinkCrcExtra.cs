namespace Fenbetix.Core.Mavlink;

/// <summary>
/// 메시지별 CRC_EXTRA 표. 받은 프레임을 검사할 때와 GCS가 보낼 프레임을 만들 때 모두 필요하다.
/// </summary>
public static class MavlinkCrcExtra
{
    // 기본 common.xml 값.
    private static readonly Dictionary<uint, byte> Table = new()
    {
        [0] = 50,    // HEARTBEAT
        [1] = 124,   // SYS_STATUS
        [29] = 115,  // SCALED_PRESSURE
        [20] = 214,  // PARAM_REQUEST_READ
        [21] = 159,  // PARAM_REQUEST_LIST
        [22] = 220,  // PARAM_VALUE
        [23] = 168,  // PARAM_SET
        [24] = 24,   // GPS_RAW_INT
        [30] = 39,   // ATTITUDE
        [36] = 222,  // SERVO_OUTPUT_RAW
        [65] = 118,  // RC_CHANNELS
        [74] = 20,   // VFR_HUD
        [76] = 152,  // COMMAND_LONG
        [77] = 143,  // COMMAND_ACK
        [251] = 170, // NAMED_VALUE_FLOAT
        [26] = 170,  // SCALED_IMU
        [241] = 90,  // VIBRATION
        [253] = 83,  // STATUSTEXT
        [148] = 178, // AUTOPILOT_VERSION
        [117] = 128, // LOG_REQUEST_LIST
        [118] = 56,  // LOG_ENTRY
        [119] = 116, // LOG_REQUEST_DATA
        [120] = 134, // LOG_DATA
        [121] = 237, // LOG_ERASE
        [122] = 203, // LOG_REQUEST_END
        [32] = 185,  // LOCAL_POSITION_NED
        [191] = 92,  // MAG_CAL_PROGRESS
        [192] = 36,  // MAG_CAL_REPORT
        [116] = 76,  // SCALED_IMU2
        [110] = 84,  // FILE_TRANSFER_PROTOCOL
    };

    /// <summary>
    /// Returns false for any ID not listed. The writer then throws, and the parser drops the frame
    /// as DroppedUnknownMessage. Every message that is sent or parsed needs an entry here, and its
    /// value must match the vehicle's dialect or checksums never agree.
    /// </summary>
    public static bool TryGet(uint messageId, out byte crcExtra) => Table.TryGetValue(messageId, out crcExtra);

    /// <summary>표에 등록된 메시지 ID 목록.</summary>
    public static IReadOnlyCollection<uint> KnownMessageIds => Table.Keys;
}
