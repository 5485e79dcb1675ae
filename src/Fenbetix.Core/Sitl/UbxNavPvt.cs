/*
 * Builds UBX NAV-PVT frames from a UbxNavPvtFix. Build writes each fix field at a fixed
 * little-endian payload offset into a 92-byte zero-filled payload and leaves every other byte
 * zero. Frame then adds the header and the two checksum bytes computed by Checksum.
 */
using System.Buffers.Binary;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// Minimal UBX NAV-PVT values used by SITL's serial GPS input (ArduPilot <c>libraries/AP_GPS/AP_GPS_UBLOX.cpp</c>):
/// UBX payload offsets for TOW, fix type, satellite count, longitude, latitude, height-MSL,
/// horizontal accuracy, and NED velocity.
/// </summary>
public static class UbxNavPvt
{
    public const byte Sync1 = 0xB5;
    public const byte Sync2 = 0x62;
    public const byte Class = 0x01;
    public const byte Id = 0x07;
    public const int PayloadLength = 92;
    /// <summary>
    /// Six header bytes (two sync, class, ID, two length) plus 92 payload plus two checksum bytes
    /// gives 100.
    /// </summary>
    public const int FrameLength = 6 + PayloadLength + 2;

    public const int OffsetITow = 0;
    public const int OffsetFixType = 20;
    public const int OffsetFlags = 21;
    public const int OffsetNumSv = 23;
    public const int OffsetLon = 24;
    public const int OffsetLat = 28;
    public const int OffsetHeightMsl = 36;
    public const int OffsetHAcc = 40;
    public const int OffsetVelN = 48;
    public const int OffsetVelE = 52;
    public const int OffsetVelD = 56;

    public const byte FlagsFixOk = 0x01;

    public static byte[] Build(in UbxNavPvtFix fix)
    {
        byte[] payload = new byte[PayloadLength];
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(OffsetITow), fix.TimeOfWeekMs);
        payload[OffsetFixType] = fix.FixType;
        // The fix-OK flag is written unconditionally, whatever FixType holds.
        payload[OffsetFlags] = FlagsFixOk;
        payload[OffsetNumSv] = fix.Satellites;
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetLon), DegreesE7(fix.LongitudeDeg));
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetLat), DegreesE7(fix.LatitudeDeg));
        // Metres become millimetres with Math.Round's default to-even rounding: 12.3456 m gives
        // 12345.6, which rounds to 12346.
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetHeightMsl), (int)Math.Round(fix.HeightMslM * 1000.0));
        BinaryPrimitives.WriteUInt32LittleEndian(
            payload.AsSpan(OffsetHAcc), fix.HorizontalAccuracyMm);
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetVelN), fix.VelocityNorthMmS);
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetVelE), fix.VelocityEastMmS);
        BinaryPrimitives.WriteInt32LittleEndian(
            payload.AsSpan(OffsetVelD), fix.VelocityDownMmS);
        return Frame(Class, Id, payload);
    }

    /// <summary>Frames a UBX payload: sync, class, ID, little-endian length, payload, FCHK over bytes 2..n.</summary>
    public static byte[] Frame(byte messageClass, byte messageId, ReadOnlySpan<byte> payload)
    {
        byte[] frame = new byte[6 + payload.Length + 2];
        frame[0] = Sync1;
        frame[1] = Sync2;
        frame[2] = messageClass;
        frame[3] = messageId;
        // The length field is 16 bits, so the payload length is cast to ushort.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), (ushort)payload.Length);
        payload.CopyTo(frame.AsSpan(6));
        (byte ckA, byte ckB) = Checksum(frame.AsSpan(2, 4 + payload.Length));
        frame[^2] = ckA;
        frame[^1] = ckB;
        return frame;
    }

    public static (byte A, byte B) Checksum(ReadOnlySpan<byte> body)
    {
        byte ckA = 0;
        byte ckB = 0;
        foreach (byte value in body)
        {
            // In this 8-bit Fletcher sum, ckB accumulates each running ckA. For body {0x01, 0x07},
            // the first byte gives ckA=1, ckB=1, and the second gives ckA=8, ckB=9.
            ckA = unchecked((byte)(ckA + value));
            ckB = unchecked((byte)(ckB + ckA));
        }

        return (ckA, ckB);
    }

    private static int DegreesE7(double degrees)
    {
        // Scales degrees to integer 1e-7 units, so 12.3456789 becomes 123456789.
        return (int)Math.Round(degrees * 10_000_000.0);
    }
}
