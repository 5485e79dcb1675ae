/*
 * Converts between pulse widths in microseconds and 11-bit SBUS values, and packs sixteen such
 * values into a 25-byte frame or reads them back. Build allocates a fresh frame and hands it to
 * Write, which lays the channels out in bytes 1 to 22 between the header, flag and footer bytes;
 * Unpack walks the same bit layout in reverse.
 */
namespace Fenbetix.Core.Sitl;

/// <summary>
/// SBUS 25바이트 프레임 — 11비트 채널 16개를 LSB부터 빈틈없이 이은
/// 형식. 마이크로초·채널 배치 같은 의미는 조종기 조립이 정한다.
/// </summary>
public static class SbusFrame
{
    public const int Length = 25;
    public const int ChannelCount = 16;
    public const int MaxRaw = 2047;
    public const byte Header = 0x0F;
    public const byte Footer = 0x00;
    public const byte FlagFrameLost = 0x04;
    public const byte FlagFailsafe = 0x08;

    /// <summary>
    /// 마이크로초 → raw. 1000µs = raw 192, 1500µs = 992, 2000µs = 1792.
    /// </summary>
    public static int MicrosecondsToRaw(double microseconds) =>
        (int)Math.Clamp(
            Math.Round((microseconds - 1500.0) / 0.625 + 992.0, MidpointRounding.ToEven),
            0,
            MaxRaw);

    /// <summary>
    /// Inverse of MicrosecondsToRaw without clamping, so the full raw range 0..2047 maps to
    /// 880µs..2159.375µs, for example raw 992 gives 1500µs.
    /// </summary>
    public static double RawToMicroseconds(int raw) => (raw - 992) * 0.625 + 1500.0;

    public static byte[] Build(ReadOnlySpan<int> raw, byte flags = 0)
    {
        var frame = new byte[Length];
        Write(raw, flags, frame);
        return frame;
    }

    /// <summary>16채널 raw(11비트)를 프레임 칸에 빈틈없이 채운다.</summary>
    public static void Write(ReadOnlySpan<int> raw, byte flags, Span<byte> destination)
    {
        if (raw.Length != ChannelCount)
        {
            throw new ArgumentException($"SBUS 채널은 {ChannelCount}개여야 합니다.", nameof(raw));
        }

        if (destination.Length < Length)
        {
            throw new ArgumentException($"프레임 칸이 {Length}바이트보다 짧습니다.", nameof(destination));
        }

        // The bits are OR-ed in below, so old contents of a reused buffer must be zeroed first or
        // stale bits would leak into the channels.
        destination[..Length].Clear();
        destination[0] = Header;
        for (var channel = 0; channel < ChannelCount; channel++)
        {
            // Masking keeps only the low 11 bits, so 2048 becomes 0 and -1 becomes 2047 instead of
            // throwing.
            var value = raw[channel] & MaxRaw;
            var bit = channel * 11;
            for (var i = 0; i < 11; i++, bit++)
            {
                if ((value & (1 << i)) != 0)
                {
                    // Channel c owns stream bits c*11 to c*11+10, least significant first; for
                    // example channel 1 bit 0 is stream bit 11, which lands in byte 1+(11>>3)=2 at
                    // bit 11&7=3.
                    destination[1 + (bit >> 3)] |= (byte)(1 << (bit & 7));
                }
            }
        }

        // Only the low nibble is kept, so the frame-lost (0x04) and failsafe (0x08) flags pass
        // through and higher bits are dropped.
        destination[23] = (byte)(flags & 0x0F);
        destination[24] = Footer;
    }

    /// <summary>프레임에서 raw 채널 16개를 되뽑는다(검증·표시용).</summary>
    public static int[] Unpack(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < Length || frame[0] != Header)
        {
            throw new ArgumentException("SBUS 프레임이 아닙니다.", nameof(frame));
        }

        var channels = new int[ChannelCount];
        uint accumulator = 0;
        var bits = 0;
        // 22 data bytes give 176 bits, exactly 16 channels of 11 bits, and the accumulator never
        // holds more than 18 bits, so a uint is enough; the footer byte is not checked.
        for (int channel = 0, index = 0; index < 22 && channel < ChannelCount; index++)
        {
            accumulator |= (uint)frame[1 + index] << bits;
            bits += 8;
            while (bits >= 11 && channel < ChannelCount)
            {
                channels[channel++] = (int)accumulator & MaxRaw;
                accumulator >>= 11;
                bits -= 11;
            }
        }

        return channels;
    }
}
