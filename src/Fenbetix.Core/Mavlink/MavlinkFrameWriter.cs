using System.Buffers.Binary;

namespace Fenbetix.Core.Mavlink;

/// <summary>
/// GCS가 보내는 MAVLink 2 프레임을 만든다.
/// 시퀀스 번호는 인스턴스마다 따로 센다.
/// </summary>
public sealed class MavlinkFrameWriter
{
    /// <summary>
    /// Wraps from 255 to 0 after 256 frames. Each frame takes the current value, then increments
    /// it.
    /// </summary>
    private byte _sequence;

    public MavlinkFrameWriter(byte systemId = 255, byte componentId = 190)
    {
        SystemId = systemId;
        ComponentId = componentId;
    }

    public byte SystemId { get; }

    public byte ComponentId { get; }

    /// <summary>지정한 메시지를 담은 MAVLink 2 프레임을 만든다.</summary>
    public byte[] Build(uint messageId, ReadOnlySpan<byte> payload)
    {
        if (!MavlinkCrcExtra.TryGet(messageId, out var crcExtra))
        {
            throw new ArgumentOutOfRangeException(nameof(messageId), messageId,
                $"CRC_EXTRA를 모르는 메시지 {messageId}는 보낼 수 없습니다. " +
                $"{nameof(MavlinkCrcExtra)} 표에 먼저 추가하세요.");
        }
        // Checked before trimming because the length must fit the single byte at frame[1].
        if (payload.Length > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), payload.Length,
                "MAVLink 페이로드는 255바이트를 넘을 수 없습니다.");
        }

        // MAVLink 2의 0-트림 규칙.
        payload = TrimTrailingZeros(payload);

        // 헤더 10바이트 + 페이로드 + 체크섬 2바이트.
        // 체크섬은 길이 바이트부터 페이로드 끝까지 덮는다(시작 바이트와 체크섬 자신은 제외).
        var frame = new byte[10 + payload.Length + 2];
        frame[0] = 0xFD;
        frame[1] = (byte)payload.Length;
        frame[2] = 0; // 비호환 플래그
        frame[3] = 0; // 호환 플래그
        frame[4] = _sequence++;
        frame[5] = SystemId;
        frame[6] = ComponentId;
        // The 24-bit ID is little-endian, e.g. 300 (0x12C) gives 0x2C, 0x01, 0x00. Bits above 24
        // are dropped.
        frame[7] = (byte)(messageId & 0xFF);
        frame[8] = (byte)((messageId >> 8) & 0xFF);
        frame[9] = (byte)((messageId >> 16) & 0xFF);
        payload.CopyTo(frame.AsSpan(10));

        // Seeded with crcExtra, it covers bytes 1..9 plus the trimmed payload, e.g. 18 bytes for a
        // 9-byte payload.
        var checksum = X25Checksum.Compute(frame.AsSpan(1, 9 + payload.Length), crcExtra);
        BinaryPrimitives.WriteUInt16LittleEndian(
            frame.AsSpan(10 + payload.Length), checksum);

        return frame;
    }

    /// <summary>MAVLink 2의 0-트림. 끝 0바이트를 제거하되 최소 1바이트는 남긴다.</summary>
    public static ReadOnlySpan<byte> TrimTrailingZeros(ReadOnlySpan<byte> payload)
    {
        // An empty payload stays empty, and an all-zero one keeps one zero byte.
        var end = payload.Length;
        while (end > 1 && payload[end - 1] == 0) end--;
        return payload[..end];
    }

    /// <summary>문자열을 고정 길이 NUL 패딩 ASCII 버퍼로 쓴다(긴 값은 자른다).</summary>
    public static void WriteFixedString(Span<byte> destination, string value)
    {
        // Cleared first so bytes past a short string stay NUL. A string that fills the buffer gets
        // no NUL.
        destination.Clear();
        var bytes = System.Text.Encoding.ASCII.GetBytes(value);
        var count = Math.Min(bytes.Length, destination.Length);
        bytes.AsSpan(0, count).CopyTo(destination);
    }
}
