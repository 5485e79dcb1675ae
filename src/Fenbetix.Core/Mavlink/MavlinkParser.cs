namespace Fenbetix.Core.Mavlink;

/// <summary>
/// 바이트 스트림에서 MAVLink 2 프레임을 찾아내는 스트림 파서.
/// <para>
/// MAVLink 2 시작 바이트 앞의 바이트는 건너뛰며 그 수와 MAVLink 1 시작 바이트 수를 세고, 체크섬이 맞지 않는 프레임은 버린다.
/// </para>
/// </summary>
public sealed class MavlinkParser
{
    private const byte StartV2 = 0xFD;
    private const int HeaderLength = 10;
    private const int ChecksumLength = 2; // 체크섬
    private const int SignatureLength = 13; // 서명
    private const byte IncompatFlagSigned = 0x01;
    /// <summary>
    /// The buffer is twice this, 560 bytes.
    /// </summary>
    private const int MaxFrameLength = 280; // 헤더 10 + 페이로드 255 + 체크섬 2 + 서명 13

    // 버퍼의 길이를 늘리지 않고 계속 사용하여 가비지 컬렉션 배제.
    private readonly byte[] _buffer = new byte[MaxFrameLength * 2];
    private int _length;

    /// <summary>드롭된 프레임 수(체크섬 불일치와 CRC_EXTRA를 모르는 메시지 포함).</summary>
    public long DroppedFrames { get; private set; }

    /// <summary>완성된 프레임 수.</summary>
    public long AcceptedFrames { get; private set; }

    public long DroppedChecksum { get; private set; }

    public long DroppedUnknownMessage { get; private set; }

    /// <summary>시작 바이트를 찾느라 건너뛴 바이트 수.</summary>
    public long SkippedBytes { get; private set; }

    /// <summary>건너뛴 바이트 중 MAVLink 1 시작 바이트(0xFE) 수. 이 값이 오르면 비행체가 MAVLink 1로 보내고 있을 수 있다.</summary>
    public long SkippedV1Starts { get; private set; }

    /// <summary>수신된 바이트를 넣고 새로 완성된 프레임을 돌려준다.</summary>
    public IReadOnlyList<MavlinkFrame> Push(ReadOnlySpan<byte> data)
    {
        List<MavlinkFrame>? frames = null;
        while (!data.IsEmpty)
        {
            var space = _buffer.Length - _length;
            if (space == 0)
            {
                Array.Copy(_buffer, 1, _buffer, 0, _length - 1);
                _length--;
                space = 1;
            }

            // Input is copied in chunks no larger than the free space, and frames are taken after
            // each chunk, so any amount of data passes through the fixed buffer.
            var copy = Math.Min(space, data.Length);
            data[..copy].CopyTo(_buffer.AsSpan(_length));
            _length += copy;
            data = data[copy..];

            // True with a null frame means one was dropped and scanning goes on. False means more
            // bytes are needed or the buffer is empty.
            while (TryTakeFrame(out var frame))
            {
                if (frame is null) continue;
                (frames ??= []).Add(frame);
            }
        }

        return frames ?? (IReadOnlyList<MavlinkFrame>)Array.Empty<MavlinkFrame>();
    }

    private bool TryTakeFrame(out MavlinkFrame? frame)
    {
        frame = null;
        var span = _buffer.AsSpan(0, _length);
        var start = span.IndexOf(StartV2);
        if (start < 0)
        {
            // 시작 글자가 없다 — 버퍼 전체를 버린다.
            CountSkipped(_length);
            _length = 0;
            return false;
        }
        if (start > 0)
        {
            // 버전 1 또는 잘못된 시작 바이트. 다음 시작 글자까지 건너뛰고 다시 찾는다.
            CountSkipped(start);
            // Everything below reads the candidate frame at index 0.
            Array.Copy(_buffer, start, _buffer, 0, _length - start);
            _length -= start;
        }

        if (_length < HeaderLength) return false;
        var payloadLength = _buffer[1];
        // A signed frame carries 13 more bytes after the checksum, which are skipped, not
        // verified. E.g. a signed 20-byte payload takes 10+20+2+13 = 45 bytes.
        var signatureLength = (_buffer[2] & IncompatFlagSigned) != 0 ? SignatureLength : 0;
        var frameLength = HeaderLength + payloadLength + ChecksumLength + signatureLength;
        if (_length < frameLength) return false; // 프레임의 나머지 바이트를 기다린다.

        var messageId = (uint)_buffer[7] | ((uint)_buffer[8] << 8) | ((uint)_buffer[9] << 16);
        var accepted = false;
        byte crcExtra = 0;
        var hasCrcExtra = MavlinkCrcExtra.TryGet(messageId, out crcExtra);
        if (hasCrcExtra)
        {
            var computed = X25Checksum.Compute(_buffer.AsSpan(1, 9 + payloadLength), crcExtra);
            var received = (ushort)(_buffer[HeaderLength + payloadLength] |
                                    (_buffer[HeaderLength + payloadLength + 1] << 8));
            if (computed == received)
            {
                // Copied out so the frame does not change when the buffer is shifted.
                var payload = _buffer.AsSpan(HeaderLength, payloadLength).ToArray();
                frame = new MavlinkFrame(_buffer[5], _buffer[6], messageId, payload);
                accepted = true;
            }
        }

        if (accepted)
        {
            AcceptedFrames++;
            Consume(frameLength);
            return true;
        }

        // CRC_EXTRA 알 수 없음, 체크섬 불일치 모두 포함한다.
        DroppedFrames++;
        if (hasCrcExtra) DroppedChecksum++; else DroppedUnknownMessage++;
        // Only one byte is dropped because a false start's length byte cannot be trusted, and a
        // real frame may begin inside it.
        Consume(1); // 가짜 시작 바이트를 버리고 계속 검색한다.
        return true;
    }

    private void CountSkipped(int count)
    {
        SkippedBytes += count;
        // Must run before the skipped bytes are shifted out, as in the start > 0 branch.
        SkippedV1Starts += _buffer.AsSpan(0, count).Count((byte)0xFE);
    }

    private void Consume(int count)
    {
        // count must not exceed _length.
        Array.Copy(_buffer, count, _buffer, 0, _length - count);
        _length -= count;
    }
}
