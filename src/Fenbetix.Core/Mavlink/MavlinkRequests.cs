/*
 * Builds the payload bytes for outgoing parameter, command, heartbeat, log and file transfer
 * messages. Each method allocates a zero-filled array sized by the MavlinkPayloads layout and
 * writes fields in little-endian order at its offsets, leaving unset fields as 0. The array is
 * meant to go to MavlinkFrameWriter.Build together with the matching message ID. Build trims
 * trailing zero bytes, so zero fields at the end add nothing on the wire.
 */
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
        // The index is written as int16 -1, giving bytes FF FF, which tells the receiver to look
        // the parameter up by name.
        var payload = new byte[MavlinkPayloads.ParamRequestRead.Length];
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(MavlinkPayloads.ParamRequestRead.Index), -1);
        payload[MavlinkPayloads.ParamRequestRead.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.ParamRequestRead.TargetComponent] = targetComponent;
        // WriteFixedString clears the ID field first and cuts longer names to IdLength bytes. A
        // name that exactly fills the field has no NUL after it.
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(MavlinkPayloads.ParamRequestRead.Id, MavlinkPayloads.ParamRequestRead.IdLength), name);
        return payload;
    }

    // PARAM_SET(23): param_value(0) target_system(4) target_component(5) param_id(6..21) param_type(22).
    public static byte[] ParamSet(byte targetSystem, byte targetComponent, string name, float value)
    {
        var payload = new byte[MavlinkPayloads.ParamSet.Length];
        // The value is a 4-byte IEEE float in little-endian order, whatever the parameter's name.
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(MavlinkPayloads.ParamSet.Value), value);
        payload[MavlinkPayloads.ParamSet.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.ParamSet.TargetComponent] = targetComponent;
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength), name);
        // The type byte is always REAL32 here, since only a float value is accepted.
        payload[MavlinkPayloads.ParamSet.Type] = ParamTypeReal32;
        return payload;
    }

    // COMMAND_LONG(76): param1..7(0..27) command(28) target_system(30) target_component(31).
    public static byte[] CommandLong(
        byte targetSystem, byte targetComponent, ushort command,
        float param1 = 0, float param2 = 0, float param3 = 0, float param4 = 0,
        float param5 = 0, float param6 = 0, float param7 = 0)
    {
        var payload = new byte[MavlinkPayloads.CommandLong.Length];
        // The seven parameters are gathered into a stack span so one loop can write them all.
        // Param takes a 1-based number, so i = 0 writes param1 at Param(1).
        Span<float> parameters = [param1, param2, param3, param4, param5, param6, param7];
        for (var i = 0; i < parameters.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(
                payload.AsSpan(MavlinkPayloads.CommandLong.Param(i + 1)), parameters[i]);
        }
        // Command is a uint16 placed after the seven 4-byte floats.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.CommandLong.Command), command);
        payload[MavlinkPayloads.CommandLong.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.CommandLong.TargetComponent] = targetComponent;
        return payload;
    }

    // HEARTBEAT(0): custom_mode(0) type(4) autopilot(5) base_mode(6) system_status(7) mavlink_version(8).
    // GCS는 MAV_TYPE_GCS(6), MAV_AUTOPILOT_INVALID(8), MAV_STATE_ACTIVE(4)로 알린다.
    public static byte[] GcsHeartbeat() => [0, 0, 0, 0, 6, 8, 0, 4, 3];

    // PARAM_REQUEST_READ(20)를 번호로: param_id는 비운다.
    public static byte[] ParamRequestRead(byte targetSystem, byte targetComponent, int index)
    {
        var payload = new byte[MavlinkPayloads.ParamRequestRead.Length];
        // Casting to short wraps values outside the int16 range; for example, 40000 becomes
        // -25536. Because the array is new, param_id stays all zero, so the read is by index.
        BinaryPrimitives.WriteInt16LittleEndian(payload.AsSpan(MavlinkPayloads.ParamRequestRead.Index), (short)index);
        payload[MavlinkPayloads.ParamRequestRead.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.ParamRequestRead.TargetComponent] = targetComponent;
        return payload;
    }

    // LOG_REQUEST_LIST(117): start(0) end(2) target_system(4) target_component(5).
    public static byte[] LogRequestList(byte targetSystem, byte targetComponent, ushort start = 0, ushort end = 0xFFFF)
    {
        var payload = new byte[MavlinkPayloads.LogRequestList.Length];
        // The defaults, start 0 and end 0xFFFF, ask for the full range of log entries.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.LogRequestList.Start), start);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.LogRequestList.End), end);
        payload[MavlinkPayloads.LogRequestList.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.LogRequestList.TargetComponent] = targetComponent;
        return payload;
    }

    // LOG_REQUEST_DATA(119): ofs(0) count(4) id(8) target_system(10) target_component(11).
    public static byte[] LogRequestData(byte targetSystem, byte targetComponent, ushort id, uint offset, uint count)
    {
        var payload = new byte[MavlinkPayloads.LogRequestData.Length];
        // Offset and count are uint32 and the log id is uint16, each at its own fixed offset.
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.LogRequestData.Offset), offset);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.LogRequestData.Count), count);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.LogRequestData.Id), id);
        payload[MavlinkPayloads.LogRequestData.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.LogRequestData.TargetComponent] = targetComponent;
        return payload;
    }

    // LOG_REQUEST_END(122)와 LOG_ERASE(121): target_system(0) target_component(1).
    public static byte[] LogRequestEnd(byte targetSystem, byte targetComponent) => [targetSystem, targetComponent];

    /// <summary>
    /// Same two bytes as LogRequestEnd. Only the message ID passed to Build tells the two requests
    /// apart.
    /// </summary>
    public static byte[] LogErase(byte targetSystem, byte targetComponent) => [targetSystem, targetComponent];

    // FILE_TRANSFER_PROTOCOL(110): target_network(0) target_system(1) target_component(2) 뒤에
    // FTP 페이로드 seq_number(3) session(5) opcode(6) size(7) req_opcode(8) burst_complete(9) offset(11) data(15..).
    public static byte[] FileTransferProtocol(
        byte targetSystem, byte targetComponent, ushort sequence, byte session,
        MavFtpOpcode opcode, byte size, uint offset, ReadOnlySpan<byte> data = default)
    {
        // target_network is never written, so it stays 0.
        var payload = new byte[MavlinkPayloads.FileTransferProtocol.Length];
        payload[MavlinkPayloads.FileTransferProtocol.TargetSystem] = targetSystem;
        payload[MavlinkPayloads.FileTransferProtocol.TargetComponent] = targetComponent;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(MavlinkPayloads.FileTransferProtocol.SeqNumber), sequence);
        payload[MavlinkPayloads.FileTransferProtocol.Session] = session;
        payload[MavlinkPayloads.FileTransferProtocol.Opcode] = (byte)opcode;
        payload[MavlinkPayloads.FileTransferProtocol.Size] = size;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(MavlinkPayloads.FileTransferProtocol.Offset), offset);
        // When data is left at its default, it is empty and nothing is copied. Data longer than
        // the space after the Data offset makes CopyTo throw ArgumentException. The size byte is
        // written as given and is not derived from data.Length.
        data.CopyTo(payload.AsSpan(MavlinkPayloads.FileTransferProtocol.Data));
        return payload;
    }
}
