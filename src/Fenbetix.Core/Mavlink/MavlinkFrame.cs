using System.Buffers.Binary;
using System.Text;

namespace Fenbetix.Core.Mavlink;

/// <summary>
/// 체크섬이 확인된 MAVLink 2 프레임 하나.
/// <para>
/// MAVLink 2는 페이로드 끝의 0 바이트를 잘라 보내므로, 읽기 함수는 페이로드 길이를 넘는 위치를 0으로 읽는다.
/// </para>
/// </summary>
public sealed record MavlinkFrame(byte SystemId, byte ComponentId, uint MessageId, byte[] Payload)
{
    /// <summary>
    /// Offsets past the payload read as 0, matching the trailing zeros MAVLink 2 trims off.
    /// </summary>
    public byte ReadU8(int offset) => offset < Payload.Length ? Payload[offset] : (byte)0;

    public sbyte ReadI8(int offset) => (sbyte)ReadU8(offset);

    public ushort ReadU16(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(Slice(offset, 2));

    public short ReadI16(int offset) => (short)ReadU16(offset);

    public uint ReadU32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(Slice(offset, 4));

    public int ReadI32(int offset) => (int)ReadU32(offset);

    public ulong ReadU64(int offset) => BinaryPrimitives.ReadUInt64LittleEndian(Slice(offset, 8));

    /// <summary>
    /// The raw bits are reinterpreted, not converted numerically.
    /// </summary>
    public float ReadFloat(int offset) => BitConverter.Int32BitsToSingle(ReadI32(offset));

    /// <summary>고정 길이 ASCII 문자열. 첫 NUL에서 끝난다.</summary>
    public string ReadString(int offset, int length)
    {
        var bytes = Slice(offset, length);
        var end = bytes.IndexOf((byte)0);
        // With no NUL, the whole field is used. Encoding.ASCII turns bytes above 0x7F into '?'.
        return Encoding.ASCII.GetString(end < 0 ? bytes : bytes[..end]);
    }

    private ReadOnlySpan<byte> Slice(int offset, int length)
    {
        // For example, with a 3-byte payload, ReadU32(2) reads [p2, 0, 0, 0]. An offset at or past
        // the end gives all zeros.
        if (offset + length <= Payload.Length) return Payload.AsSpan(offset, length);
        var padded = new byte[length];
        if (offset < Payload.Length) Payload.AsSpan(offset).CopyTo(padded);
        return padded;
    }
}
