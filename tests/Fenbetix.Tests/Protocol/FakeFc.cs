using System.Buffers.Binary;
using System.Threading.Channels;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Tests.Protocol;

/// <summary>메모리 안 링크의 한 끝. 상대 끝이 쓴 바이트를 읽고, 닫히면 0을 돌려준다.</summary>
internal sealed class MemoryLink : ILink
{
    private readonly Channel<byte[]> _incoming = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// The rest of a chunk that did not fit the caller's buffer; it is served before the queue is
    /// read again.
    /// </summary>
    private ReadOnlyMemory<byte> _pending;

    public MemoryLink? Peer { get; set; }

    public string Description => "메모리";

    public bool IsOpen => true;

    /// <summary>
    /// Completes only this end's incoming queue: reads here return 0 once it is drained, and later
    /// writes from the peer are dropped because TryWrite fails.
    /// </summary>
    public void Close() => _incoming.Writer.TryComplete();

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (_pending.IsEmpty)
        {
            // Waits for a chunk; a completed, empty queue gives 0, which readers treat as a closed
            // link.
            if (!await _incoming.Reader.WaitToReadAsync(cancellationToken) || !_incoming.Reader.TryRead(out var chunk))
                return 0;
            _pending = chunk;
        }
        // A 300-byte chunk read into a 256-byte buffer returns 256 now and the remaining 44 on the
        // next call.
        var count = Math.Min(buffer.Length, _pending.Length);
        _pending[..count].CopyTo(buffer);
        _pending = _pending[count..];
        return count;
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Copies the data so the caller may reuse its buffer; Peer must be set first.
        Peer!._incoming.Writer.TryWrite(data.ToArray());
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// 테스트가 FC 역할을 한다. 프로토콜이 보낸 프레임을 받아 보고(HEARTBEAT는 빼고), FC 프레임을 보낸다.
/// AUTOPILOT_VERSION 요청에는 주어진 capabilities로 바로 답한다.
/// </summary>
internal sealed class FakeFc : IAsyncDisposable
{
    private readonly MemoryLink _fcEnd = new();
    private readonly MemoryLink _gcsEnd = new();
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    /// <summary>
    /// Frames from the protocol that the pump does not answer itself, in arrival order.
    /// </summary>
    private readonly Channel<MavlinkFrame> _received = Channel.CreateUnbounded<MavlinkFrame>();
    private readonly ulong _capabilities;
    private readonly Task _pump;

    private FakeFc(ulong capabilities)
    {
        _capabilities = capabilities;
        _fcEnd.Peer = _gcsEnd;
        _gcsEnd.Peer = _fcEnd;
        Protocol = new FpgaFcProtocol(ParameterMetadataTable.LoadEmbedded());
        _pump = Task.Run(PumpAsync);
    }

    public FpgaFcProtocol Protocol { get; }

    /// <summary>프로토콜을 시작하지 않은 FC — 앱이 <see cref="GcsLink"/>에 자기 프로토콜을 연다.</summary>
    public static FakeFc Create(ulong capabilities = 0) => new(capabilities);

    /// <summary>지상국 쪽 링크 끝.</summary>
    public ILink GcsLink => _gcsEnd;

    public static async Task<FakeFc> StartAsync(ulong capabilities = 0)
    {
        var fc = new FakeFc(capabilities);
        // Starts the protocol on the ground end so it begins reading what the FC end sends.
        await fc.Protocol.StartAsync(fc._gcsEnd, CancellationToken.None);
        return fc;
    }

    /// <summary>프로토콜이 보낸 다음 <paramref name="messageId"/> 프레임. 다른 메시지는 버린다.</summary>
    public async Task<MavlinkFrame> NextAsync(uint messageId)
    {
        // Frames of other types read while waiting are discarded, and after five seconds without a
        // match the read is cancelled and throws.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var frame = await _received.Reader.ReadAsync(timeout.Token);
            if (frame.MessageId == messageId) return frame;
        }
    }

    public void Send(uint messageId, byte[] payload) =>
        _fcEnd.WriteAsync(_writer.Build(messageId, payload), CancellationToken.None);

    /// <summary>FC 쪽에서 링크를 끊는다 — 프로토콜의 읽기가 0을 받는다.</summary>
    public void Close() => _gcsEnd.Close();

    public async ValueTask DisposeAsync()
    {
        // The protocol is disposed first, then the FC end is closed so the pump's read returns 0
        // and the await ends.
        await Protocol.DisposeAsync();
        _fcEnd.Close();
        await _pump;
    }

    private async Task PumpAsync()
    {
        var parser = new MavlinkParser();
        var buffer = new byte[1024];
        int read;
        while ((read = await _fcEnd.ReadAsync(buffer, CancellationToken.None)) > 0)
        {
            foreach (var frame in parser.Push(buffer.AsSpan(0, read)))
            {
                // Heartbeats are dropped, so NextAsync never has to skip them.
                if (frame.MessageId == MavlinkMessageIds.Heartbeat) continue;
                if (frame.MessageId == MavlinkMessageIds.CommandLong
                    && frame.ReadU16(MavlinkPayloads.CommandLong.Command) == MavCommands.RequestMessage)
                {
                    // Answered at once with the given capabilities, so a test does not script the
                    // version exchange.
                    var version = new byte[MavlinkPayloads.AutopilotVersion.Length];
                    BinaryPrimitives.WriteUInt64LittleEndian(version, _capabilities);
                    Send(MavlinkMessageIds.AutopilotVersion, version);
                    continue;
                }
                _received.Writer.TryWrite(frame);
            }
        }
    }

    public static byte[] Heartbeat(byte baseMode, uint customMode)
    {
        // Custom mode at byte 0, then vehicle type, autopilot and base mode; the remaining bytes
        // stay zero.
        var payload = new byte[9];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, customMode);
        payload[4] = 2; // MAV_TYPE_QUADROTOR
        payload[5] = 3; // MAV_AUTOPILOT_ARDUPILOTMEGA
        payload[6] = baseMode;
        return payload;
    }

    public static byte[] ParamValue(string name, float value, int count, int index)
    {
        // Value at 0, total count at 4, index at 6, 16-byte name at 8 and type at 24; count and
        // index are cut to 16 bits.
        var payload = new byte[25];
        BinaryPrimitives.WriteSingleLittleEndian(payload, value);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6), (ushort)index);
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(8, 16), name);
        payload[24] = MavlinkRequests.ParamTypeReal32;
        return payload;
    }

    public static byte[] CommandAck(ushort command, MavResult result)
    {
        var payload = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, command);
        payload[2] = (byte)result;
        return payload;
    }

    /// <summary>요청 <paramref name="request"/>에 대한 FTP ACK/NAK.</summary>
    public static byte[] FtpReply(MavlinkFrame request, MavFtpOpcode opcode, byte session, ReadOnlySpan<byte> data)
    {
        // The reply takes the request's sequence number plus one and the request's offset, and the
        // request-opcode field names the opcode being answered.
        var payload = MavlinkRequests.FileTransferProtocol(255, 190,
            (ushort)(request.ReadU16(MavlinkPayloads.FileTransferProtocol.SeqNumber) + 1), session, opcode,
            (byte)data.Length, request.ReadU32(MavlinkPayloads.FileTransferProtocol.Offset), data);
        payload[MavlinkPayloads.FileTransferProtocol.ReqOpcode] = request.ReadU8(MavlinkPayloads.FileTransferProtocol.Opcode);
        return payload;
    }

    public static byte[] LogData(ushort id, int offset, ReadOnlySpan<byte> data)
    {
        // Offset at 0, log id at 4, one-byte count at 6, data from 7.
        var payload = new byte[MavlinkPayloads.LogData.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, (uint)offset);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), id);
        payload[6] = (byte)data.Length;
        data.CopyTo(payload.AsSpan(7));
        return payload;
    }
}
