/*
 * Lists, downloads and erases the FC's onboard logs with the MAVLink LOG_* messages. Listing and
 * downloading each subscribe to the reply message before sending a request. They then read frames
 * with NextAsync until the transfer is complete, re-sending requests when the wait goes silent.
 * Repeated frames are tolerated by keying on log id or chunk index. The limits Retries,
 * ReplyTimeout, StallTimeout and ParameterStallRounds are shared with the rest of the class.
 */
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

public sealed partial class FpgaFcProtocol
{
    /// <summary>LOG_ENTRY를 모두 받을 때까지 목록을 요청한다(LOG_REQUEST_LIST 0..0xFFFF).</summary>
    public async Task<IReadOnlyList<FcLogEntry>> ListLogsAsync(CancellationToken cancellationToken)
    {
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.LogEntry);
        var (system, component) = Target;
        var entries = new SortedDictionary<int, FcLogEntry>();
        var expected = -1;
        // Each attempt re-sends the list request and reads until a reply wait times out. The loop
        // ends early once every entry counted by NUM_LOGS is in.
        for (var attempt = 0; attempt < Retries && (expected < 0 || entries.Count < expected); attempt++)
        {
            await SendAsync(MavlinkMessageIds.LogRequestList,
                MavlinkRequests.LogRequestList(system, component), cancellationToken);
            while ((expected < 0 || entries.Count < expected)
                   && await NextAsync(waiter, ReplyTimeout, cancellationToken) is { } frame)
            {
                // Every LOG_ENTRY carries the total count. Zero means the FC has no logs; it ends
                // both loops and yields an empty list.
                expected = frame.ReadU16(MavlinkPayloads.LogEntry.NumLogs);
                if (expected == 0) break;
                var id = frame.ReadU16(MavlinkPayloads.LogEntry.Id);
                // Keyed by id, so a repeated entry overwrites instead of counting twice, and the
                // values come back sorted by id.
                entries[id] = new FcLogEntry(id, frame.ReadU32(MavlinkPayloads.LogEntry.Size));
            }
        }
        if (expected < 0)
            throw new FpgaFcProtocolException("FC가 로그 목록 요청에 응답하지 않았습니다.");
        if (entries.Count < expected)
            throw new FpgaFcProtocolException($"로그 목록을 {expected}개 중 {entries.Count}개만 받았습니다.");
        return entries.Values.ToList();
    }

    /// <summary>
    /// 로그 하나를 내려받는다. LOG_DATA가 멈추면 첫 빈 구간을 다시 요청하고, 받은 누적 바이트를 알린다.
    /// </summary>
    public async Task<byte[]> DownloadLogAsync(FcLogEntry entry, IProgress<long> progress, CancellationToken cancellationToken)
    {
        const int chunk = MavlinkPayloads.LogData.DataLength;
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.LogData
                                          && f.ReadU16(MavlinkPayloads.LogData.Id) == entry.Id);
        var (system, component) = Target;
        var id = (ushort)entry.Id;
        var data = new byte[entry.Size];
        // One flag per chunk, rounded up: a 200-byte log with 90-byte chunks needs 3 flags.
        var have = new bool[(data.Length + chunk - 1) / chunk];
        long received = 0;
        var stalls = 0;
        try
        {
            await SendAsync(MavlinkMessageIds.LogRequestData,
                MavlinkRequests.LogRequestData(system, component, id, 0, (uint)data.Length), cancellationToken);
            while (received < data.Length)
            {
                var frame = await NextAsync(waiter, StallTimeout, cancellationToken);
                if (frame is null)
                {
                    // The sixth consecutive silent wait gives up; any accepted chunk resets the
                    // count.
                    if (++stalls > ParameterStallRounds)
                        throw new FpgaFcProtocolException(
                            $"로그 {entry.Id} 내려받기가 {received}/{data.Length}바이트에서 멈췄습니다.");
                    // 첫 빈 곳부터 이어진 빈 구간을 다시 요청한다.
                    var first = Array.IndexOf(have, false);
                    // The re-request spans from the first missing chunk to the next chunk already
                    // held, or to the end. Flags [T,F,F,T] with 90-byte chunks ask for bytes 90 to
                    // 270, which is 180 bytes.
                    var end = Array.IndexOf(have, true, first);
                    var from = first * chunk;
                    var to = end < 0 ? data.Length : end * chunk;
                    await SendAsync(MavlinkMessageIds.LogRequestData,
                        MavlinkRequests.LogRequestData(system, component, id, (uint)from, (uint)(to - from)), cancellationToken);
                    continue;
                }

                var offset = frame.ReadU32(MavlinkPayloads.LogData.Offset);
                // Unaligned, out-of-range or already-held chunks are dropped so that received
                // counts each byte once.
                if (offset % chunk != 0 || offset >= data.Length || have[offset / chunk]) continue;
                // The last chunk is clipped to the log's end: a 200-byte log at offset 180 takes
                // 20 bytes even if 90 are claimed.
                var count = Math.Min(frame.ReadU8(MavlinkPayloads.LogData.Count), data.Length - (int)offset);
                if (count == 0) continue;
                // 끝의 0바이트는 잘려 올 수 있다 — 배열은 이미 0이다.
                var available = Math.Clamp(frame.Payload.Length - MavlinkPayloads.LogData.Data, 0, count);
                frame.Payload.AsSpan(MavlinkPayloads.LogData.Data, available).CopyTo(data.AsSpan((int)offset));
                have[offset / chunk] = true;
                // Grows by the full count even when fewer bytes were copied, because the cut-off
                // tail bytes are zeros already in the array.
                received += count;
                stalls = 0;
                progress.Report(received);
            }
        }
        finally
        {
            // Runs on success, failure and cancellation, so the FC is always told the transfer has
            // ended.
            await SendQuietlyAsync(MavlinkMessageIds.LogRequestEnd, MavlinkRequests.LogRequestEnd(system, component));
        }
        return data;
    }

    /// <summary>FC의 로그를 모두 지운다(LOG_ERASE).</summary>
    public Task EraseLogsAsync(CancellationToken cancellationToken)
    {
        var (system, component) = Target;
        // No acknowledgement is awaited; completion means only that the request was sent.
        return SendAsync(MavlinkMessageIds.LogErase, MavlinkRequests.LogErase(system, component), cancellationToken);
    }
}
