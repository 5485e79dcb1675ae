/*
 * Reads and writes the FC's parameters. When the firmware reports FTP support, a full read first
 * downloads the @PARAM/param.pck file over MAVLink FTP. If that fails with a protocol or format
 * error, it falls back to the PARAM_REQUEST_LIST stream and records the reason in the result. Both
 * paths build ParameterReading values with descriptors from _metadata and value types from the
 * wire. FTP traffic goes through FtpAsync, which numbers requests from the shared _ftpSequence
 * counter and matches replies by request opcode and offset. Single writes wait for the FC's
 * PARAM_VALUE echo; storing to flash is the separate SaveParametersAsync command.
 */
using System.Text;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.Mavlink;
using Ftp = Fenbetix.Core.Mavlink.MavlinkPayloads.FileTransferProtocol;

namespace Fenbetix.Core.FpgaFc;

public sealed partial class FpgaFcProtocol
{
    /// <summary>FTP로 내려받는 파라미터 묶음 파일(MAVLink 관례의 경로).</summary>
    private const string ParamPackPath = "@PARAM/param.pck";

    /// <summary>PARAM_VALUE가 멈춘 뒤 빠진 번호를 다시 요청하는 횟수.</summary>
    private const int ParameterStallRounds = 5;

    /// <summary>
    /// Shared by FtpAsync and the TerminateSession in DownloadFileAsync. Every request takes the
    /// next number, and the ushort wraps from 65535 to 0.
    /// </summary>
    private ushort _ftpSequence;

    /// <summary>
    /// 파라미터 전체를 읽는다. FC가 FTP를 알리면 param.pck를 내려받고, 안 되면 PARAM_REQUEST_LIST로 읽는다.
    /// 빠진 번호가 있는 결과도 돌려준다(<see cref="ParameterReadResult.MissingIndices"/>). 하나도 받지 못하면 <see cref="FpgaFcProtocolException"/>이다.
    /// </summary>
    public async Task<IReadOnlyList<ParameterReading>> ReadAllParametersAsync(
        IProgress<(int Read, int Expected)>? progress, CancellationToken cancellationToken)
    {
        string? ftpFailure = null;
        // A firmware version not yet known is awaited; if the result is null, FTP is skipped.
        var version = FirmwareVersion ?? await AwaitFirmwareVersionAsync(cancellationToken);
        if (version?.SupportsFtp == true)
        {
            try
            {
                return await ReadParameterPackAsync(progress, cancellationToken);
            }
            catch (Exception exception) when (exception is FpgaFcProtocolException or FormatException)
            {
                // Only protocol and format failures fall back, carrying their message as the
                // fallback reason. Cancellation and other exceptions propagate.
                ftpFailure = exception.Message;
            }
        }
        return await ReadParameterListAsync(progress, ftpFailure, cancellationToken);
    }

    private async Task<ParameterReadResult> ReadParameterPackAsync(
        IProgress<(int Read, int Expected)>? progress, CancellationToken cancellationToken)
    {
        // Byte progress is reported only if the caller's progress object also implements
        // IParameterTransferProgress; otherwise the cast gives null and nothing is reported.
        var data = await DownloadFileAsync(ParamPackPath, progress as IParameterTransferProgress, cancellationToken);
        var pack = ParamPack.Parse(data);
        // One timestamp is shared by every reading from the pack.
        var now = _time.GetUtcNow();
        var readings = pack.Entries.Select((entry, index) =>
        {
            // Looked up by name, with the entry's position in the pack as its index. The pack type
            // replaces the table's Single, and the pack's default wins over the table's when
            // present.
            var descriptor = _metadata.Describe(entry.Name, index);
            return new ParameterReading(
                descriptor with { Type = TypeOf(entry.Type), Default = entry.Default ?? descriptor.Default },
                entry.Value, now);
        }).ToList();
        // The pack's TotalParams, not the number of parsed entries, is passed as the expected
        // count.
        return new ParameterReadResult(readings, pack.TotalParams) { Method = ParameterReadMethod.Ftp };
    }

    private async Task<ParameterReadResult> ReadParameterListAsync(
        IProgress<(int Read, int Expected)>? progress, string? ftpFailure, CancellationToken cancellationToken)
    {
        // Subscribed before the first request so early PARAM_VALUE frames are kept.
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.ParamValue);
        var (system, component) = Target;
        var readings = new Dictionary<int, ParameterReading>();
        var expected = -1;
        var stalls = 0;
        await SendAsync(MavlinkMessageIds.ParamRequestList,
            MavlinkRequests.ParamRequestList(system, component), cancellationToken);
        // Runs until the advertised count is met; expected stays -1 until the first PARAM_VALUE
        // arrives.
        while (expected < 0 || readings.Count < expected)
        {
            var frame = await NextAsync(waiter, StallTimeout, cancellationToken);
            if (frame is null)
            {
                // After the sixth consecutive silent wait the loop stops and returns what it has
                // instead of throwing. Only receiving nothing at all is an error.
                if (++stalls > ParameterStallRounds) break;
                if (expected < 0)
                {
                    // With no count known yet, the whole list is requested again.
                    await SendAsync(MavlinkMessageIds.ParamRequestList,
                        MavlinkRequests.ParamRequestList(system, component), cancellationToken);
                    continue;
                }
                // Otherwise each missing index is requested on its own. With 300 expected and
                // indices 10, 11 and 250 absent, three PARAM_REQUEST_READ messages go out.
                foreach (var index in Enumerable.Range(0, expected).Where(i => !readings.ContainsKey(i)))
                {
                    await SendAsync(MavlinkMessageIds.ParamRequestRead,
                        MavlinkRequests.ParamRequestRead(system, component, index), cancellationToken);
                }
                continue;
            }

            var frameIndex = frame.ReadU16(MavlinkPayloads.ParamValue.Index);
            // The count is taken from every frame, so the latest frame's value wins.
            expected = frame.ReadU16(MavlinkPayloads.ParamValue.Count);
            // Indices beyond the count and repeats are skipped so readings.Count tracks distinct
            // parameters. Only a new parameter resets the stall counter.
            if (frameIndex >= expected || readings.ContainsKey(frameIndex)) continue;
            readings[frameIndex] = ReadingOf(frame, frameIndex);
            stalls = 0;
            progress?.Report((readings.Count, expected));
        }

        if (readings.Count == 0)
            throw new FpgaFcProtocolException("FC에서 파라미터를 하나도 받지 못했습니다.");
        // Returned in index order, with the last advertised count as the expected total.
        return new ParameterReadResult(readings.Values.OrderBy(r => r.Descriptor.Index).ToList(), expected)
        {
            Method = ParameterReadMethod.List,
            FtpFallbackReason = ftpFailure,
        };
    }

    /// <summary>
    /// 파라미터 하나를 쓴다. FC가 돌려준 PARAM_VALUE의 값을 돌려준다 — FC가 값을 고쳤으면 요청한 값과 다르다.
    /// </summary>
    public async Task<ParameterReading> WriteParameterAsync(
        ParameterDescriptor descriptor, double value, CancellationToken cancellationToken)
    {
        // Rejected before anything is sent.
        if (descriptor.IsReadOnly)
            throw new InvalidOperationException($"'{descriptor.Name}'은 읽기 전용 파라미터라 쓸 수 없습니다.");
        // Echoes are matched by exact, case-sensitive name.
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.ParamValue
            && f.ReadString(MavlinkPayloads.ParamValue.Id, MavlinkPayloads.ParamValue.IdLength) == descriptor.Name);
        var (system, component) = Target;
        // The same PARAM_SET, with the value narrowed to float, is re-sent after each silent
        // ReplyTimeout, up to Retries times. The first echo's value is returned as the FC holds
        // it.
        for (var attempt = 0; attempt < Retries; attempt++)
        {
            await SendAsync(MavlinkMessageIds.ParamSet,
                MavlinkRequests.ParamSet(system, component, descriptor.Name, (float)value), cancellationToken);
            if (await NextAsync(waiter, ReplyTimeout, cancellationToken) is { } echo)
                return new ParameterReading(descriptor, echo.ReadFloat(MavlinkPayloads.ParamValue.Value), _time.GetUtcNow());
        }
        throw new FpgaFcProtocolException($"FC가 '{descriptor.Name}' 쓰기에 응답하지 않았습니다.");
    }

    /// <summary>쓴 파라미터를 FC 플래시에 저장한다(PREFLIGHT_STORAGE).</summary>
    public Task SaveParametersAsync(CancellationToken cancellationToken) =>
        RunCommandAsync("플래시 저장", MavCommands.PreflightStorage, cancellationToken, 1);

    private ParameterReading ReadingOf(MavlinkFrame frame, int index)
    {
        var name = frame.ReadString(MavlinkPayloads.ParamValue.Id, MavlinkPayloads.ParamValue.IdLength);
        // Type codes 1 to 6 map to the integer types; any other code becomes Single.
        var type = frame.ReadU8(MavlinkPayloads.ParamValue.Type) switch
        {
            1 => ParameterValueType.UInt8,
            2 => ParameterValueType.Int8,
            3 => ParameterValueType.UInt16,
            4 => ParameterValueType.Int16,
            5 => ParameterValueType.UInt32,
            6 => ParameterValueType.Int32,
            _ => ParameterValueType.Single,
        };
        // Values arrive as floats whatever their type, and the index comes from the frame, not the
        // table.
        return new ParameterReading(_metadata.Describe(name, index) with { Type = type },
            frame.ReadFloat(MavlinkPayloads.ParamValue.Value), _time.GetUtcNow());
    }

    /// <summary>
    /// Pack types other than Int8, Int16 and Int32 map to Single.
    /// </summary>
    private static ParameterValueType TypeOf(ParamPackType type) => type switch
    {
        ParamPackType.Int8 => ParameterValueType.Int8,
        ParamPackType.Int16 => ParameterValueType.Int16,
        ParamPackType.Int32 => ParameterValueType.Int32,
        _ => ParameterValueType.Single,
    };

    /// <summary>
    /// MAVLink FTP로 파일 하나를 읽는다(OpenFileRO → ReadFile 반복 → TerminateSession).
    /// FC가 NAK하거나 답하지 않으면 <see cref="FpgaFcProtocolException"/>이다.
    /// </summary>
    private async Task<byte[]> DownloadFileAsync(
        string path, IParameterTransferProgress? progress, CancellationToken cancellationToken)
    {
        using var waiter = Subscribe(f => f.MessageId == MavlinkMessageIds.FileTransferProtocol);
        var pathBytes = Encoding.ASCII.GetBytes(path);
        // The open request carries the path as data, with its length in the size field. The ACK's
        // data field holds the file size, which sizes the buffer.
        var open = await FtpAsync(waiter, MavFtpOpcode.OpenFileRO, 0, (byte)pathBytes.Length, 0, pathBytes, cancellationToken);
        var session = open.ReadU8(Ftp.Session);
        var data = new byte[open.ReadU32(Ftp.Data)];
        try
        {
            var received = 0;
            while (received < data.Length)
            {
                // Each read asks for a full payload at the next unread offset; FtpAsync drops
                // replies for other offsets.
                var reply = await FtpAsync(waiter, MavFtpOpcode.ReadFile, session, Ftp.DataLength, (uint)received,
                    default, cancellationToken);
                // Clipped to the remaining size; a zero-size reply before the end is treated as a
                // stall.
                var size = Math.Min(reply.ReadU8(Ftp.Size), data.Length - received);
                if (size == 0)
                    throw new FpgaFcProtocolException($"FTP 읽기가 {received}/{data.Length}바이트에서 멈췄습니다.");
                // 끝의 0바이트는 잘려 올 수 있다 — 배열은 이미 0이다.
                var available = Math.Clamp(reply.Payload.Length - Ftp.Data, 0, size);
                // Only the bytes present are copied, but received still advances by the full size,
                // because cut-off trailing bytes are zeros already in the buffer.
                reply.Payload.AsSpan(Ftp.Data, available).CopyTo(data.AsSpan(received));
                received += size;
                progress?.ReportBytes(received, data.Length);
            }
        }
        finally
        {
            // The session is closed even on failure. If the open itself fails, the try is never
            // entered and no TerminateSession is sent.
            var (system, component) = Target;
            await SendQuietlyAsync(MavlinkMessageIds.FileTransferProtocol, MavlinkRequests.FileTransferProtocol(
                system, component, _ftpSequence++, session, MavFtpOpcode.TerminateSession, 0, 0));
        }
        return data;
    }

    private async Task<MavlinkFrame> FtpAsync(FrameWaiter waiter, MavFtpOpcode opcode, byte session, byte size,
                                              uint offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var (system, component) = Target;
        // One sequence number per call, so retries resend identical bytes instead of taking a new
        // number.
        var sequence = _ftpSequence++;
        var request = MavlinkRequests.FileTransferProtocol(system, component, sequence, session, opcode, size, offset, data.Span);
        for (var attempt = 0; attempt < Retries; attempt++)
        {
            await SendAsync(MavlinkMessageIds.FileTransferProtocol, request, cancellationToken);
            // Frames are read until a ReplyTimeout passes with none, and then the request is
            // resent.
            while (await NextAsync(waiter, ReplyTimeout, cancellationToken) is { } reply)
            {
                // Replies for another opcode or offset, such as late answers to earlier requests,
                // are ignored.
                if (reply.ReadU8(Ftp.ReqOpcode) != (byte)opcode || reply.ReadU32(Ftp.Offset) != offset) continue;
                var replyOpcode = (MavFtpOpcode)reply.ReadU8(Ftp.Opcode);
                if (replyOpcode == MavFtpOpcode.Ack) return reply;
                // A NAK ends at once without retry; its first data byte is the FTP error code.
                if (replyOpcode == MavFtpOpcode.Nak)
                    throw new FpgaFcProtocolException($"FC가 FTP {opcode} 요청을 거부했습니다({(MavFtpError)reply.ReadU8(Ftp.Data)}).");
            }
        }
        // Reached only after Retries sends with no matching ACK or NAK.
        throw new FpgaFcProtocolException($"FC가 FTP {opcode} 요청에 응답하지 않았습니다.");
    }
}
