/*
 * Gathers link-wide and per-message-id statistics from received MAVLink frames and produces
 * snapshots sorted by message id. Record, called once per frame, updates the accepted count, the
 * last heartbeat time, a five-second byte window and a MessageTracker for that id. Snapshot prunes
 * the windows to the current time and derives the drop percent, byte rate, heartbeat age and
 * per-message frequency. Both run under one lock that also guards every tracker. Time comes from
 * the injected TimeProvider, and external providers can replace the accepted and dropped counts.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenbetix.Core.Mavlink;

public sealed class MessageStatistics
{
    /// <summary>
    /// Shared by the byte window and every tracker's time window, and it also caps the rate
    /// divisors.
    /// </summary>
    private static readonly TimeSpan WindowDuration = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    /// <summary>
    /// When set, this is read in Snapshot instead of _totalAcceptedFrames.
    /// </summary>
    private readonly Func<long>? _acceptedFramesProvider;
    /// <summary>
    /// Without this provider, dropped is reported as 0, so the drop percent is 0.
    /// </summary>
    private readonly Func<long>? _droppedFramesProvider;
    private readonly Lock _lock = new();
    private readonly Dictionary<uint, MessageTracker> _trackers = [];
    private readonly Queue<(DateTimeOffset At, int FrameBytes)> _bytesWindow = new();
    private long _totalAcceptedFrames;
    private DateTimeOffset? _lastHeartbeatAt;
    private DateTimeOffset? _firstFrameAt;

    public MessageStatistics(
        TimeProvider? timeProvider = null,
        Func<long>? acceptedFramesProvider = null,
        Func<long>? droppedFramesProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _acceptedFramesProvider = acceptedFramesProvider;
        _droppedFramesProvider = droppedFramesProvider;
    }

    public void Record(MavlinkFrame frame)
    {
        var now = _time.GetUtcNow();
        // Each frame counts its payload length plus a fixed 12 bytes toward the byte rate, so a
        // 9-byte payload counts as 21.
        var frameBytes = frame.Payload.Length + 12;

        lock (_lock)
        {
            _totalAcceptedFrames++;

            // Kept from the first frame onward. It shortens the rate divisor only during the first
            // seconds.
            _firstFrameAt ??= now;

            if (frame.MessageId == MavlinkMessageIds.Heartbeat)
            {
                _lastHeartbeatAt = now;
            }

            _bytesWindow.Enqueue((now, frameBytes));
            // Pruning also happens here so the queue stays bounded to the window even if Snapshot
            // is never called.
            PruneBytesWindow(now);

            if (!_trackers.TryGetValue(frame.MessageId, out var tracker))
            {
                tracker = new MessageTracker(frame.MessageId, now);
                _trackers[frame.MessageId] = tracker;
            }

            tracker.Record(frame, now);
        }
    }

    public MessageStatisticsSnapshot Snapshot()
    {
        var now = _time.GetUtcNow();

        lock (_lock)
        {
            PruneBytesWindow(now);

            // An external count takes precedence over the internal one.
            var accepted = _acceptedFramesProvider?.Invoke() ?? _totalAcceptedFrames;
            var dropped = _droppedFramesProvider?.Invoke() ?? 0;
            var total = accepted + dropped;

            // Example: 90 accepted and 10 dropped gives 10 dropped out of 100, which is 10.0%.
            // With nothing counted, the result is 0 and no division happens.
            var dropPercent = total > 0 ? dropped * 100.0 / total : 0.0;

            var bytesPerSecond = CalculateBytesPerSecond(now);

            // Stays null until a heartbeat has been recorded.
            TimeSpan? heartbeatAge = _lastHeartbeatAt is { } hb ? now - hb : null;

            var messages = new List<MessageItemSnapshot>(_trackers.Count);
            foreach (var tracker in _trackers.Values)
            {
                messages.Add(tracker.CreateSnapshot(now));
            }

            // Dictionary order is unspecified, so the list is sorted to keep output stable.
            messages.Sort((a, b) => a.MessageId.CompareTo(b.MessageId));

            return new MessageStatisticsSnapshot(
                accepted,
                dropped,
                dropPercent,
                bytesPerSecond,
                heartbeatAge,
                messages);
        }
    }

    private void PruneBytesWindow(DateTimeOffset now)
    {
        var cutoff = now - WindowDuration;
        // Entries are appended in arrival order, so removal stops at the first entry inside the
        // window. An entry exactly 5 s old is kept.
        while (_bytesWindow.Count > 0 && _bytesWindow.Peek().At < cutoff)
        {
            _bytesWindow.Dequeue();
        }
    }

    private double CalculateBytesPerSecond(DateTimeOffset now)
    {
        if (_bytesWindow.Count == 0 || _firstFrameAt is null)
        {
            return 0;
        }

        long totalBytes = 0;
        foreach (var (_, bytes) in _bytesWindow)
        {
            totalBytes += bytes;
        }

        var elapsedSeconds = (now - _firstFrameAt.Value).TotalSeconds;
        // The divisor is the time since the first frame, held between 1 and 5 s. Example: 1000
        // bytes in the window 2.5 s after the first frame gives 400 B/s. At 0.3 s it divides by 1,
        // and after 5 s it always divides by 5.
        var divisor = Math.Min(WindowDuration.TotalSeconds, Math.Max(1, elapsedSeconds));
        return totalBytes / divisor;
    }

    /// <summary>
    /// Holds one message id's counters and timestamps. It has no lock of its own and relies on the
    /// caller's lock.
    /// </summary>
    private sealed class MessageTracker(uint messageId, DateTimeOffset firstEverReceivedAt)
    {
        private readonly uint _messageId = messageId;
        private readonly DateTimeOffset _firstEverReceivedAt = firstEverReceivedAt;
        private long _count;
        private DateTimeOffset _lastReceivedAt;
        private byte _lastSystemId;
        private byte _lastComponentId;
        private int _lastPayloadLength;
        /// <summary>
        /// Keeps the most recent frame only, for the payload preview.
        /// </summary>
        private MavlinkFrame? _lastFrame;
        private readonly Queue<DateTimeOffset> _timeWindow = new();
        private const string HexDigits = "0123456789ABCDEF";

        public void Record(MavlinkFrame frame, DateTimeOffset now)
        {
            _count++;
            _lastReceivedAt = now;
            _lastSystemId = frame.SystemId;
            _lastComponentId = frame.ComponentId;
            _lastPayloadLength = frame.Payload.Length;
            _lastFrame = frame;

            _timeWindow.Enqueue(now);
            // Prunes on each record so the window queue stays bounded between snapshots.
            Prune(now);
        }

        private void Prune(DateTimeOffset now)
        {
            var cutoff = now - WindowDuration;
            while (_timeWindow.Count > 0 && _timeWindow.Peek() < cutoff)
            {
                _timeWindow.Dequeue();
            }
        }

        public MessageItemSnapshot CreateSnapshot(DateTimeOffset now)
        {
            Prune(now);

            var windowCount = _timeWindow.Count;
            double frequency;
            if (windowCount == 0)
            {
                frequency = 0;
            }
            else
            {
                var elapsed = (now - _firstEverReceivedAt).TotalSeconds;
                // Same scheme as the byte rate, measured from this id's first receipt. For
                // example, 10 frames 2 s after first receipt gives 5 Hz, and 10 frames after 5 s
                // gives 2 Hz.
                var divisor = Math.Min(WindowDuration.TotalSeconds, Math.Max(1, elapsed));
                frequency = windowCount / divisor;
            }

            var expectedRate = MavlinkRateExpectations.GetExpectedRate(_messageId);
            var isWarning = MavlinkRateExpectations.IsFrequencyWarning(_messageId, frequency, _count);

            ReadOnlySpan<byte> preview = default;
            if (_lastFrame is not null)
            {
                // The preview shows at most the first 64 payload bytes, which keeps the stack
                // buffer in FormatHex small.
                preview = _lastFrame.Payload.AsSpan(0, Math.Min(_lastFrame.Payload.Length, 64));
            }

            return new MessageItemSnapshot(
                MessageId: _messageId,
                Name: MavlinkMessageNames.GetName(_messageId),
                Count: _count,
                FrequencyHz: frequency,
                LastReceivedAt: _lastReceivedAt,
                LastSystemId: _lastSystemId,
                LastComponentId: _lastComponentId,
                LastPayloadLength: _lastPayloadLength,
                LastPayloadHex: FormatHex(preview),
                ExpectedHz: expectedRate,
                IsFrequencyWarning: isWarning);
        }

        private static string FormatHex(ReadOnlySpan<byte> bytes)
        {
            if (bytes.IsEmpty)
            {
                return string.Empty;
            }

            // Two hex digits per byte with single spaces between, so n bytes need 3n − 1 chars.
            // For example, bytes 0x0A 0xFF give "0A FF" (5 chars), and 64 bytes need 191.
            Span<char> chars = stackalloc char[bytes.Length * 3 - 1];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    chars[i * 3 - 1] = ' ';
                }

                var b = bytes[i];
                chars[i * 3] = HexDigits[b >> 4];
                chars[i * 3 + 1] = HexDigits[b & 0xF];
            }

            return new string(chars);
        }
    }
}
