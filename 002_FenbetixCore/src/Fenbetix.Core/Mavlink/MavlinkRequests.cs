using System.Buffers.Binary;

namespace Fenbetix.Core.Mavlink;

/// <summary>GCS가 보내는 명령·요청 메시지의 페이로드 인코딩.</summary>
public static class MavlinkRequests
{
    /// <summary>MAVLink MAV_PARAM_TYPE_REAL32.</summary>
    public const byte ParamTypeReal32 = 9;

    // PARAM_REQUEST_LIST(21): target_system, target_component.
    public static byte[] ParamRequestList(byte targetSystem, byte targetComponent) =>
        [targetSystem, targetComponent];

    // PARAM_REQUEST_READ(20): param_index(0) target_system(2) target_component(3) param_id(4..19).
    // param_index가 -1이면 이름으로 찾는다.
    public static byte[] ParamRequestRead(byte targetSystem, byte targetComponent, string name)
    {
        var payload = new byte[20];
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(0), -1);
        payload[2] = targetSystem;
        payload[3] = targetComponent;
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(4, 16), name);
        return payload;
    }

    // PARAM_SET(23): param_value(0) target_system(4) target_component(5) param_id(6..21) param_type(22).
    public static byte[] ParamSet(byte targetSystem, byte targetComponent, string name, float value)
    {
        var payload = new byte[23];
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(0), value);
        payload[4] = targetSystem;
        payload[5] = targetComponent;
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(6, 16), name);
        payload[22] = ParamTypeReal32;
        return payload;
    }

    // COMMAND_LONG(76): param1..7(0..27) command(28) target_system(30) target_component(31).
    public static byte[] CommandLong(
        byte targetSystem, byte targetComponent, ushort command,
        float param1 = 0, float param2 = 0, float param3 = 0, float param4 = 0,
        float param5 = 0, float param6 = 0, float param7 = 0)
    {
        var payload = new byte[33];
        Span<float> parameters = [param1, param2, param3, param4, param5, param6, param7];
        for (var i = 0; i < parameters.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(
                payload.AsSpan(MavlinkPayloads.CommandLong.Param(i + 1)), parameters[i]);
        }
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(28), command);
        payload[30] = targetSystem;
        payload[31] = targetComponent;
        return payload;
    }
}
