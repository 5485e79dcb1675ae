using System;

namespace Fenbetix.Core.Mavlink;

/// <summary>
/// MAVLink v2 frame checksum calculation (CRC-16/MCRF4XX).
/// </summary>
public struct X25Checksum
{
    private ushort _value;

    /// <summary>
    /// The checksum must start from 0xFFFF. A default-constructed value starts at 0 and gives wrong
    /// checksums, so always use Create.
    /// </summary>
    public static X25Checksum Create() => new()
    {
        _value = 0xFFFF,
    };

    public readonly ushort Value => _value;

    public void Add(byte data)
    {
        byte tmp = (byte)(data ^ (_value & 0xFF));
        tmp ^= (byte)(tmp << 4);
        _value = (ushort)((_value >> 8) ^ (tmp << 8) ^ (tmp << 3) ^ (tmp >> 4));
    }

    /// <summary>
    /// This is a mutable struct. Adding to a copy leaves the original's running value unchanged.
    /// </summary>
    public void Add(ReadOnlySpan<byte> data)
    {
        foreach (byte item in data)
        {
            Add(item);
        }
    }

    /// <summary>
    /// Convenience method: computes the checksum over the bytes from length through payload, followed by CRC_EXTRA.
    /// </summary>
    public static ushort Compute(ReadOnlySpan<byte> lengthThroughPayload, byte crcExtra)
    {
        X25Checksum checksum = Create();
        checksum.Add(lengthThroughPayload);
        // CRC_EXTRA must be fed after the payload bytes, or the result will not match the frame's
        // checksum.
        checksum.Add(crcExtra);
        return checksum.Value;
    }
}
