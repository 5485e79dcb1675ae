/*
 * Runs a MAVLink 2 session with a flight controller over an ILink. StartAsync hands the link to a
 * background read loop and to a one-second heartbeat loop, then asks for the firmware version. The
 * read loop feeds the bytes to the parser. Dispatch then updates the state fields behind
 * _stateLock and copies each frame to every waiter whose filter matches. Request methods subscribe
 * a waiter before sending and pull replies through NextAsync under a timeout, while _writeLock
 * lets only one frame be written at a time. When the read loop ends, every waiter and the
 * status-text channel are completed, and waiters subscribed later start out completed.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

/// <summary>펌웨어와 맞지 않는 프레임이 왔을 때.</summary>
public sealed class FpgaFcProtocolException : Exception
{
    public FpgaFcProtocolException(string message) : base(message)
    {
    }
}

/// <summary>
/// fpgaFC와 MAVLink 2로 이야기하는 프로토콜.
/// <para>
/// 읽기 루프가 링크에서 받은 프레임으로 상태(하트비트, 시동, 전원, 펌웨어 버전)를 갱신하고, 기다리는 요청에 프레임을 나눠 준다.
/// 이벤트는 없다 — 호출자는 속성을 주기적으로 읽는다.
/// </para>
/// </summary>
public sealed partial class FpgaFcProtocol : IVehicleProtocol
{
    /// <summary>이 시간 넘게 HEARTBEAT가 없으면 기체가 응답하지 않는 것으로 본다.</summary>
    public static TimeSpan HeartbeatTimeout { get; } = TimeSpan.FromSeconds(3);

    /// <summary>재부팅한 FC가 다시 HEARTBEAT를 보내기까지 기다리는 시간(FC는 약 2초 만에 다시 켜진다).</summary>
    public static TimeSpan RebootReturnTimeout { get; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only the first 256 bytes ever received are kept for the hex dump; once the buffer is full,
    /// later bytes are not recorded.
    /// </summary>
    private const int CapturedBytesLimit = 256;
    /// <summary>
    /// Once 100 unread status texts are queued, the oldest is dropped, so a reader that starts late
    /// still gets the most recent lines.
    /// </summary>
    private const int StatusTextCapacity = 100;

    private readonly ParameterMetadataTable _metadata;
    private readonly TimeProvider _time;
    private readonly MavlinkParser _parser = new();
    private readonly MavlinkFrameWriter _writer = new();
    /// <summary>
    /// Serializes writes, so heartbeat and request frames never interleave on the link and _writer
    /// is never used by two callers at once.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Guards the fields behind the public properties and the capture buffer; the waiter list uses
    /// its own lock.
    /// </summary>
    private readonly Lock _stateLock = new();
    private readonly List<FrameWaiter> _waiters = [];
    private readonly byte[] _captured = new byte[CapturedBytesLimit];
    private readonly Channel<FcStatusText> _statusTexts = Channel.CreateBounded<FcStatusText>(
        new BoundedChannelOptions(StatusTextCapacity) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Cancelled only by DisposeAsync and shared by both background loops.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private ILink? _link;
    private Task _readLoop = Task.CompletedTask;
    private Task _heartbeatLoop = Task.CompletedTask;
    /// <summary>
    /// Set under the _waiters lock when the read loop finishes; Subscribe checks it so a late
    /// waiter is completed at once instead of waiting forever.
    /// </summary>
    private bool _readerEnded;
    private bool _disposed;
    private int _capturedLength;
    private long _rawBytesReceived;
    private long _rawBytesSent;
    /// <summary>
    /// Commands go to system 1, component 1 until the first autopilot heartbeat replaces these
    /// values.
    /// </summary>
    private byte _targetSystem = 1;
    private byte _targetComponent = 1;
    private DateTimeOffset? _lastHeartbeat;
    private bool _isArmed;
    private uint? _customMode;
    private bool _isLinkClosed;
    private FcSystemStatus? _systemStatus;
    private FcFirmwareVersion? _firmwareVersion;

    public FpgaFcProtocol(ParameterMetadataTable metadata, TimeProvider? timeProvider = null)
    {
        _metadata = metadata;
        _time = timeProvider ?? TimeProvider.System;
        // The counters are read through delegates, so Statistics always sees the parser's current
        // values.
        Statistics = new MessageStatistics(_time, () => _parser.AcceptedFrames, () => _parser.DroppedFrames);
    }

    public string Name => "MAVLink v2";

    /// <summary>MAVLink만 지나는 느린 무선 포트 — 응답을 더 오래 기다린다.</summary>
    public bool ParameterFtpSlowLink { get; init; }

    /// <summary>
    /// Before any AUTOPILOT_VERSION has arrived, the revision passed in is null.
    /// </summary>
    public bool SupportsExplicitSave => !FcFirmwareVersion.PersistsWrites(FirmwareVersion?.ProtocolRevision);

    public MessageStatistics Statistics { get; }

    /// <summary>FC(오토파일럿)의 마지막 HEARTBEAT를 받은 때.</summary>
    public DateTimeOffset? LastHeartbeat { get { lock (_stateLock) return _lastHeartbeat; } }

    /// <summary>링크 읽기가 0을 돌려주거나 실패했다(끝낼 때 제외).</summary>
    public bool IsLinkClosed { get { lock (_stateLock) return _isLinkClosed; } }

    public bool IsArmed { get { lock (_stateLock) return _isArmed; } }

    /// <summary>비행 모드 번호. base_mode에 custom-mode 비트가 없으면 null.</summary>
    public uint? CustomMode { get { lock (_stateLock) return _customMode; } }

    /// <summary>마지막 SYS_STATUS. 프레임마다 새 인스턴스다.</summary>
    public FcSystemStatus? SystemStatus { get { lock (_stateLock) return _systemStatus; } }

    public FcFirmwareVersion? FirmwareVersion { get { lock (_stateLock) return _firmwareVersion; } }

    public long RawBytesReceived => Interlocked.Read(ref _rawBytesReceived);

    public long RawBytesSent => Interlocked.Read(ref _rawBytesSent);

    public long AcceptedFrames => _parser.AcceptedFrames;

    public long DroppedFrames => _parser.DroppedFrames;

    /// <summary>폐기·건너뜀의 내역.</summary>
    public string DropBreakdownText =>
        $"체크섬 {_parser.DroppedChecksum} · 모르는 메시지 {_parser.DroppedUnknownMessage} · " +
        $"건너뛴 바이트 {_parser.SkippedBytes} (MAVLink 1 시작 {_parser.SkippedV1Starts})";

    /// <summary>처음 받은 16바이트(16진수).</summary>
    public string FirstBytesHex => CapturedBytesHex(16);

    /// <summary>처음 받은 바이트를 최대 <paramref name="maxBytes"/>개까지 16진수로.</summary>
    public string CapturedBytesHex(int maxBytes)
    {
        // The snapshot is taken under the lock because the read loop appends to the buffer
        // concurrently.
        lock (_stateLock)
        {
            // For example, after 300 bytes have arrived _capturedLength stays at 256, so a request
            // for 16 bytes returns 16 hex pairs and a request for 1000 returns 256.
            var count = Math.Min(maxBytes, _capturedLength);
            return string.Join(" ", _captured.Take(count).Select(b => b.ToString("X2")));
        }
    }

    public async Task StartAsync(ILink link, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // _link doubles as the started flag; it is set before the loops begin, so a second call
        // fails even if the first is still awaiting.
        if (_link is not null)
            throw new InvalidOperationException("프로토콜은 한 번만 시작할 수 있습니다.");
        cancellationToken.ThrowIfCancellationRequested();
        _link = link;
        // Task.Run gets CancellationToken.None so both loops always start; they stop only through
        // _stop.
        _readLoop = Task.Run(() => ReadLoopAsync(link, _stop.Token), CancellationToken.None);
        _heartbeatLoop = Task.Run(() => HeartbeatLoopAsync(_stop.Token), CancellationToken.None);
        // The loops keep running even if this request throws or is cancelled.
        await RequestFirmwareVersionAsync(cancellationToken);
    }

    public async IAsyncEnumerable<TelemetrySample> ReadTelemetryAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Every call has its own waiter that accepts all frames, so several readers each receive
        // every frame; disposing it ends the subscription.
        using var waiter = Subscribe(static _ => true);
        while (true)
        {
            MavlinkFrame frame;
            try
            {
                // WaitToReadAsync returns false once the read loop has ended and completed the
                // channel.
                if (!await waiter.Frames.Reader.WaitToReadAsync(cancellationToken)
                    || !waiter.Frames.Reader.TryRead(out frame!))
                    yield break;
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation ends the sequence instead of throwing.
                yield break;
            }
            // All samples from one frame share the time the frame was dequeued, not the time it
            // was received.
            var now = _time.GetUtcNow();
            foreach (var (channel, value, unit) in TelemetryOf(frame))
                yield return new TelemetrySample(channel, value, unit, now);
        }
    }

    /// <summary>STATUSTEXT. 시작부터 모아 두므로(오래된 것부터 버림) 연결 직후의 PreArm 줄도 받는다.</summary>
    public async IAsyncEnumerable<FcStatusText> ReadStatusTextsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Ends when EndWaiters completes the channel; cancellation is not caught here and
        // propagates to the caller.
        while (await _statusTexts.Reader.WaitToReadAsync(cancellationToken))
        {
            while (_statusTexts.Reader.TryRead(out var text))
                yield return text;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag is flipped under the lock, so only the first of concurrent calls proceeds, and
        // the read loop can tell a shutdown from a lost link.
        lock (_stateLock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        await _stop.CancelAsync();
        try
        {
            // The heartbeat loop ends by throwing OperationCanceledException, which the catch
            // below absorbs along with link errors.
            await Task.WhenAll(_readLoop, _heartbeatLoop);
        }
        catch (Exception)
        {
            // 끝내는 중 링크가 던진 오류는 무시한다 — 링크는 호출자가 닫는다.
        }
        // Needed even though the read loop does this in its finally, because if StartAsync never
        // ran there was no loop; TryComplete makes a repeat harmless.
        EndWaiters();
        _stop.Dispose();
    }

    private async Task ReadLoopAsync(ILink link, CancellationToken token)
    {
        // One buffer is reused for every read, so all frames from a chunk are dispatched before
        // the next read overwrites it.
        var buffer = new byte[4096];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int read;
                try
                {
                    read = await link.ReadAsync(buffer, token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // During shutdown any link error just stops the loop.
                    break;
                }
                catch (Exception)
                {
                    // Any other read failure is treated like end of stream.
                    read = 0;
                }
                if (read == 0)
                {
                    // A zero read or failure during disposal is not reported as a closed link.
                    lock (_stateLock)
                        _isLinkClosed = !_disposed;
                    break;
                }

                Interlocked.Add(ref _rawBytesReceived, read);
                Capture(buffer.AsSpan(0, read));
                foreach (var frame in _parser.Push(buffer.AsSpan(0, read)))
                {
                    Statistics.Record(frame);
                    Dispatch(frame);
                }
            }
        }
        finally
        {
            // Runs however the loop exits, so pending NextAsync calls and telemetry readers are
            // released rather than hanging.
            EndWaiters();
        }
    }

    private void Capture(ReadOnlySpan<byte> data)
    {
        lock (_stateLock)
        {
            var count = Math.Min(data.Length, CapturedBytesLimit - _capturedLength);
            // Zero once the 256 bytes are filled, so later chunks are ignored.
            if (count <= 0) return;
            data[..count].CopyTo(_captured.AsSpan(_capturedLength));
            _capturedLength += count;
        }
    }

    private void Dispatch(MavlinkFrame frame)
    {
        // One timestamp is taken per frame and shared by heartbeat, status and text entries.
        var now = _time.GetUtcNow();
        switch (frame.MessageId)
        {
            // MAV_AUTOPILOT_INVALID(8)는 GCS·주변 장치의 HEARTBEAT다.
            case MavlinkMessageIds.Heartbeat when frame.ReadU8(MavlinkPayloads.Heartbeat.Autopilot) != 8:
                var baseMode = frame.ReadU8(MavlinkPayloads.Heartbeat.BaseMode);
                lock (_stateLock)
                {
                    _lastHeartbeat = now;
                    // Commands are addressed to whichever autopilot sent the most recent
                    // heartbeat.
                    _targetSystem = frame.SystemId;
                    _targetComponent = frame.ComponentId;
                    _isArmed = (baseMode & MavlinkPayloads.Heartbeat.BaseModeArmed) != 0;
                    // With the custom-mode flag clear, the mode is null even if the payload field
                    // holds a number.
                    _customMode = (baseMode & MavlinkPayloads.Heartbeat.BaseModeCustomModeEnabled) != 0
                        ? frame.ReadU32(MavlinkPayloads.Heartbeat.CustomMode)
                        : null;
                }
                break;
            case MavlinkMessageIds.SysStatus:
                // The frame is parsed outside the lock; only the reference swap is locked.
                var status = FcSystemStatus.FromFrame(frame, now);
                lock (_stateLock) _systemStatus = status;
                break;
            case MavlinkMessageIds.AutopilotVersion:
                var version = FcFirmwareVersion.FromFrame(frame);
                lock (_stateLock) _firmwareVersion = version;
                break;
            case MavlinkMessageIds.StatusText:
                // On this drop-oldest channel the write succeeds even when it is full, but after
                // EndWaiters it returns false and the text is lost.
                _statusTexts.Writer.TryWrite(new FcStatusText(
                    frame.ReadU8(MavlinkPayloads.StatusText.Severity),
                    frame.ReadString(MavlinkPayloads.StatusText.Text, MavlinkPayloads.StatusText.TextLength),
                    now));
                break;
        }

        FrameWaiter[] waiters;
        // The list is copied under the lock and written to outside it, so waiters subscribing or
        // disposing on other threads cannot disturb the loop; state is already updated when
        // waiters see the frame.
        lock (_waiters) waiters = [.. _waiters];
        foreach (var waiter in waiters)
        {
            if (waiter.Filter(frame))
                waiter.Frames.Writer.TryWrite(frame);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        // The timer runs on _time, so an injected TimeProvider controls the tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), _time);
        // The do-while sends the first heartbeat immediately and then one per tick.
        do
        {
            try
            {
                await SendAsync(MavlinkMessageIds.Heartbeat, MavlinkRequests.GcsHeartbeat(), token);
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // 보내지 못한 HEARTBEAT는 다음 주기에 다시 보낸다. 끊김은 읽기 루프가 알아챈다.
            }
        }
        while (await timer.WaitForNextTickAsync(token));
    }

    private (byte System, byte Component) Target
    {
        // Both values are read under one lock, so they always come from the same heartbeat.
        get { lock (_stateLock) return (_targetSystem, _targetComponent); }
    }

    private async Task SendAsync(uint messageId, byte[] payload, CancellationToken cancellationToken)
    {
        var link = _link ?? throw new InvalidOperationException("프로토콜을 먼저 시작해야 합니다.");
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            var frame = _writer.Build(messageId, payload);
            await link.WriteAsync(frame, cancellationToken);
            Interlocked.Add(ref _rawBytesSent, frame.Length);
        }
        catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
        {
            // 부르는 쪽은 프로토콜 예외만 받는다 — 끊긴 링크에 쓰다 난 실패도 그렇게 알린다.
            throw new FpgaFcProtocolException("링크에 보내지 못했습니다(연결이 끊겼을 수 있습니다): " + exception.Message);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>정리용 요청(끝·취소)을 보낸다. 링크가 이미 닫혔으면 조용히 넘어간다.</summary>
    private async Task SendQuietlyAsync(uint messageId, byte[] payload)
    {
        try
        {
            // CancellationToken.None keeps cleanup from being skipped when the caller's token is
            // already cancelled.
            await SendAsync(messageId, payload, CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // 링크가 닫혔으면 FC도 그 작업을 계속하지 않는다.
        }
    }

    private Task SendCommandAsync(ushort command, CancellationToken cancellationToken, float p1 = 0, float p2 = 0,
                                  float p3 = 0, float p4 = 0, float p5 = 0)
    {
        var (system, component) = Target;
        return SendAsync(MavlinkMessageIds.CommandLong,
            MavlinkRequests.CommandLong(system, component, command, p1, p2, p3, p4, p5), cancellationToken);
    }

    private Task RequestFirmwareVersionAsync(CancellationToken cancellationToken) =>
        SendCommandAsync(MavCommands.RequestMessage, cancellationToken, MavlinkMessageIds.AutopilotVersion);

    /// <summary>AUTOPILOT_VERSION이 아직 없으면 다시 요청해 잠시 기다린다. 끝내 없으면 null.</summary>
    private async Task<FcFirmwareVersion?> AwaitFirmwareVersionAsync(CancellationToken cancellationToken)
    {
        // The waiter subscribes before the cached check and the request, so a reply arriving in
        // between is still queued.
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.AutopilotVersion);
        if (FirmwareVersion is { } known) return known;
        await RequestFirmwareVersionAsync(cancellationToken);
        // The frame itself is ignored because Dispatch stores the version before offering the
        // frame to waiters; on timeout the property may still be null.
        await NextAsync(waiter, ReplyTimeout, cancellationToken);
        return FirmwareVersion;
    }

    /// <summary>응답 한 개를 기다리는 시간.</summary>
    private TimeSpan ReplyTimeout => ParameterFtpSlowLink ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(1);

    /// <summary>흐르던 스트림(PARAM_VALUE, LOG_DATA)이 멈췄다고 보는 시간.</summary>
    private TimeSpan StallTimeout => ParameterFtpSlowLink ? TimeSpan.FromSeconds(2) : TimeSpan.FromMilliseconds(500);

    private const int Retries = 3;

    /// <summary>
    /// COMMAND_LONG을 보내고 COMMAND_ACK를 기다린다. 응답이 없으면 다시 보내고, IN_PROGRESS면 계속 기다린다.
    /// ACCEPTED가 아니면 <see cref="FpgaFcProtocolException"/>이다.
    /// </summary>
    private async Task RunCommandAsync(string what, ushort command, CancellationToken cancellationToken,
                                       float p1 = 0, float p2 = 0, float p3 = 0, float p4 = 0, float p5 = 0,
                                       TimeSpan? replyTimeout = null)
    {
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.CommandAck
                                          && f.ReadU16(MavlinkPayloads.CommandAck.Command) == command);
        // With the default 1-second reply timeout and no IN_PROGRESS replies, the command is sent
        // up to 3 times and fails after about 3 seconds.
        for (var attempt = 0; attempt < Retries; attempt++)
        {
            await SendCommandAsync(command, cancellationToken, p1, p2, p3, p4, p5);
            // Each IN_PROGRESS restarts the timeout. An ack for an earlier send can also satisfy a
            // later attempt, since the same waiter is kept.
            while (await NextAsync(waiter, replyTimeout ?? ReplyTimeout, cancellationToken) is { } ack)
            {
                var result = (MavResult)ack.ReadU8(MavlinkPayloads.CommandAck.Result);
                if (result == MavResult.InProgress) continue;
                if (result == MavResult.Accepted) return;
                throw new FpgaFcProtocolException($"FC가 {what} 명령을 거부했습니다({result}).");
            }
        }
        throw new FpgaFcProtocolException($"FC가 {what} 명령에 응답하지 않았습니다.");
    }

    private FrameWaiter Subscribe(Func<MavlinkFrame, bool> filter)
    {
        var waiter = new FrameWaiter(this, filter);
        lock (_waiters)
        {
            // A waiter created after the read loop ended is completed at once, so NextAsync
            // reports the lost connection immediately.
            if (_readerEnded) waiter.Frames.Writer.TryComplete();
            else _waiters.Add(waiter);
        }
        return waiter;
    }

    private void EndWaiters()
    {
        lock (_waiters)
        {
            _readerEnded = true;
            foreach (var waiter in _waiters)
                waiter.Frames.Writer.TryComplete();
            _waiters.Clear();
        }
        // Completing the status-text channel also ends any ReadStatusTextsAsync enumeration.
        _statusTexts.Writer.TryComplete();
    }

    /// <summary>
    /// 다음 프레임. 시간이 다 되면 null이다. 연결이 끊겼거나 프로토콜을 끝냈으면 <see cref="FpgaFcProtocolException"/>이다.
    /// </summary>
    private async Task<MavlinkFrame?> NextAsync(FrameWaiter waiter, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // A frame already queued is returned without creating the timeout sources.
        if (waiter.Frames.Reader.TryRead(out var ready)) return ready;
        using var timeoutSource = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        try
        {
            if (await waiter.Frames.Reader.WaitToReadAsync(linked.Token)
                && waiter.Frames.Reader.TryRead(out var frame))
                return frame;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        // Reached when the channel is completed, meaning the read loop has ended.
        throw new FpgaFcProtocolException("FC와의 연결이 끊겼습니다.");
    }

    /// <summary>조건에 맞는 프레임을 모으는 대기열. Dispose하면 더 받지 않는다.</summary>
    private sealed class FrameWaiter(FpgaFcProtocol owner, Func<MavlinkFrame, bool> filter) : IDisposable
    {
        public Func<MavlinkFrame, bool> Filter { get; } = filter;

        public Channel<MavlinkFrame> Frames { get; } = Channel.CreateBounded<MavlinkFrame>(
            new BoundedChannelOptions(4096) { FullMode = BoundedChannelFullMode.DropOldest });

        public void Dispose()
        {
            // Dispose only unsubscribes; the channel stays open, and frames already queued remain
            // readable.
            lock (owner._waiters) owner._waiters.Remove(this);
        }
    }
}
