/*
 * Tests FpgaFcProtocol directly with FakeFc as the other side. Each test starts an operation
 * without awaiting it, then plays the FC by waiting for the request frame it expects and sending
 * hand-built replies, sometimes leaving gaps on purpose, and finally awaits the operation's
 * result. Because FakeFc answers version requests itself, the capabilities passed to StartAsync
 * decide whether parameter reads try FTP first.
 */
using System.Buffers.Binary;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Ftp = Fenbetix.Core.Mavlink.MavlinkPayloads.FileTransferProtocol;

namespace Fenbetix.Tests.Protocol;

public class FpgaFcProtocolTests
{
    private const ulong CapabilityFtp = MavlinkPayloads.AutopilotVersion.CapabilityFtp;

    [Fact]
    public async Task HeartbeatSetsLinkAndVehicleState()
    {
        await using var fc = await FakeFc.StartAsync();
        fc.Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat(128 | 1, 5));

        while (fc.Protocol.LastHeartbeat is null) await Task.Delay(10);

        // The 128 bit in the base mode sets IsArmed, and custom mode 5 is reported as sent.
        Assert.True(fc.Protocol.IsArmed);
        Assert.Equal(5u, fc.Protocol.CustomMode);
    }

    [Fact]
    public async Task ListReadReRequestsLostValue()
    {
        await using var fc = await FakeFc.StartAsync();
        // Starts the read and answers its list request with two of three values.
        var read = fc.Protocol.ReadAllParametersAsync(null, CancellationToken.None);

        await fc.NextAsync(MavlinkMessageIds.ParamRequestList);
        fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("A", 1, 3, 0));
        fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("C", 3, 3, 2)); // 1번은 잃었다
        // The gap must produce one single-read request for index 1, and its answer completes the
        // set.
        var again = await fc.NextAsync(MavlinkMessageIds.ParamRequestRead);
        Assert.Equal(1, again.ReadI16(MavlinkPayloads.ParamRequestRead.Index));
        fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("B", 2, 3, 1));

        var result = Assert.IsType<ParameterReadResult>(await read);
        Assert.True(result.IsComplete);
        Assert.Equal(ParameterReadMethod.List, result.Method);
        // The result is ordered by index, not by arrival.
        Assert.Equal(["A", "B", "C"], result.Select(r => r.Descriptor.Name));
    }

    [Fact]
    public async Task FtpReadParsesParamPack()
    {
        // A two-entry pack with different stored types, to check that type and value come through
        // FTP.
        var pack = ParamPack.Build([new ParamPackEntry("ARMING_CHECK", 1, ParamPackType.Int8),
                                    new ParamPackEntry("ATC_RAT_RLL_P", 0.135, ParamPackType.Float)]);
        await using var fc = await FakeFc.StartAsync(CapabilityFtp);
        var read = fc.Protocol.ReadAllParametersAsync(null, CancellationToken.None);

        // With the FTP capability the first request opens the file.
        var open = await fc.NextAsync(MavlinkMessageIds.FileTransferProtocol);
        Assert.Equal(MavFtpOpcode.OpenFileRO, (MavFtpOpcode)open.ReadU8(Ftp.Opcode));
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)pack.Length);
        // The open is acknowledged with the pack length as a 4-byte size, then the one read
        // request is answered with everything from its offset.
        fc.Send(MavlinkMessageIds.FileTransferProtocol, FakeFc.FtpReply(open, MavFtpOpcode.Ack, 1, size));
        var request = await fc.NextAsync(MavlinkMessageIds.FileTransferProtocol);
        var offset = (int)request.ReadU32(Ftp.Offset);
        fc.Send(MavlinkMessageIds.FileTransferProtocol, FakeFc.FtpReply(request, MavFtpOpcode.Ack, 1, pack.AsSpan(offset)));

        var result = Assert.IsType<ParameterReadResult>(await read);
        Assert.Equal(ParameterReadMethod.Ftp, result.Method);
        Assert.Equal(ParameterValueType.Int8, result[0].Descriptor.Type);
        // The stored value is compared to five decimals.
        Assert.Equal(0.135, result[1].Value, 5);
    }

    [Fact]
    public async Task FtpNakFallsBackToListWithReason()
    {
        await using var fc = await FakeFc.StartAsync(CapabilityFtp);
        var read = fc.Protocol.ReadAllParametersAsync(null, CancellationToken.None);

        var open = await fc.NextAsync(MavlinkMessageIds.FileTransferProtocol);
        // A NAK carrying FileNotFound makes the protocol fall back to a list read, which the
        // one-value list completes; the NAK's error name is kept as the fallback reason.
        fc.Send(MavlinkMessageIds.FileTransferProtocol,
            FakeFc.FtpReply(open, MavFtpOpcode.Nak, 0, [(byte)MavFtpError.FileNotFound]));
        await fc.NextAsync(MavlinkMessageIds.ParamRequestList);
        fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("A", 1, 1, 0));

        var result = Assert.IsType<ParameterReadResult>(await read);
        Assert.Equal(ParameterReadMethod.List, result.Method);
        Assert.Contains(nameof(MavFtpError.FileNotFound), result.FtpFallbackReason);
    }

    [Fact]
    public async Task WriteReturnsValueAdjustedByFc()
    {
        var descriptor = new ParameterDescriptor(0, "ATC_RAT_RLL_P", ParameterValueType.Single,
                                                 null, null, null, null, null, false);
        await using var fc = await FakeFc.StartAsync();
        // The protocol asks for 5, the FC echoes 4, and the write's result is the echoed 4.
        var write = fc.Protocol.WriteParameterAsync(descriptor, 5, CancellationToken.None);

        await fc.NextAsync(MavlinkMessageIds.ParamSet);
        fc.Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("ATC_RAT_RLL_P", 4, 1, 0));

        Assert.Equal(4, (await write).Value);
    }

    [Fact]
    public async Task SaveRejectedByFcThrows()
    {
        await using var fc = await FakeFc.StartAsync();
        var save = fc.Protocol.SaveParametersAsync(CancellationToken.None);

        await fc.NextAsync(MavlinkMessageIds.CommandLong);
        // A denied ack to the storage command makes the save throw FpgaFcProtocolException.
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.PreflightStorage, MavResult.Denied));

        await Assert.ThrowsAsync<FpgaFcProtocolException>(() => save);
    }

    [Fact]
    public async Task TelemetryComesFromAttitudeAndHud()
    {
        await using var fc = await FakeFc.StartAsync();
        // MoveNextAsync is called before the frames are sent, so the enumerator is already
        // waiting.
        await using var samples = fc.Protocol.ReadTelemetryAsync(CancellationToken.None).GetAsyncEnumerator();
        var next = samples.MoveNextAsync();

        var attitude = new byte[28];
        // A roll of π/2 radians, expected back as 90 degrees on att.roll.
        BinaryPrimitives.WriteSingleLittleEndian(attitude.AsSpan(MavlinkPayloads.Attitude.Roll), MathF.PI / 2);
        fc.Send(MavlinkMessageIds.Attitude, attitude);
        var hud = new byte[20];
        BinaryPrimitives.WriteUInt16LittleEndian(hud.AsSpan(MavlinkPayloads.VfrHud.Throttle), 40);
        fc.Send(MavlinkMessageIds.VfrHud, hud);

        // Keeps the latest value per channel until the throttle channel appears; the attitude
        // frame is sent first.
        var values = new Dictionary<string, double>();
        while (await next)
        {
            values[samples.Current.Channel] = samples.Current.Value;
            if (values.ContainsKey("hud.throttle")) break;
            next = samples.MoveNextAsync();
        }
        Assert.Equal(90, values["att.roll"], 3);
        Assert.Equal(40, values["hud.throttle"]);
    }

    [Fact]
    public async Task LogDownloadReRequestsLostData()
    {
        // A 200-byte log holding the values 1 to 200, sent in 90-byte replies with the middle one
        // left out.
        var log = Enumerable.Range(1, 200).Select(i => (byte)i).ToArray();
        await using var fc = await FakeFc.StartAsync();
        var download = fc.Protocol.DownloadLogAsync(new FcLogEntry(7, log.Length), new Progress<long>(), CancellationToken.None);

        await fc.NextAsync(MavlinkMessageIds.LogRequestData);
        fc.Send(MavlinkMessageIds.LogData, FakeFc.LogData(7, 0, log.AsSpan(0, 90)));
        fc.Send(MavlinkMessageIds.LogData, FakeFc.LogData(7, 180, log.AsSpan(180))); // 90..179는 잃었다
        var again = await fc.NextAsync(MavlinkMessageIds.LogRequestData);
        // The protocol must re-request from offset 90, the start of the gap; filling it returns
        // the whole log, after which LOG_REQUEST_END is sent.
        Assert.Equal(90u, again.ReadU32(MavlinkPayloads.LogRequestData.Offset));
        fc.Send(MavlinkMessageIds.LogData, FakeFc.LogData(7, 90, log.AsSpan(90, 90)));

        Assert.Equal(log, await download);
        await fc.NextAsync(MavlinkMessageIds.LogRequestEnd);
    }

    [Fact]
    public async Task CompassCalibrationEndsWithReport()
    {
        await using var fc = await FakeFc.StartAsync();
        // Once the start command is acked, a MAG_CAL_REPORT with X offset 12 and the autosaved
        // flag set ends the calibration; the test expects success and offset 12.
        var calibration = fc.Protocol.CalibrateCompassAsync(
            new Progress<MagCalProgressInfo>(), new Progress<MagVector>(), CancellationToken.None);

        await fc.NextAsync(MavlinkMessageIds.CommandLong);
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.DoStartMagCal, MavResult.Accepted));
        var report = new byte[MavlinkPayloads.MagCalReport.Length];
        BinaryPrimitives.WriteSingleLittleEndian(report.AsSpan(MavlinkPayloads.MagCalReport.OfsX), 12);
        report[MavlinkPayloads.MagCalReport.CalStatus] = 4;
        report[MavlinkPayloads.MagCalReport.Autosaved] = 1;
        fc.Send(MavlinkMessageIds.MagCalReport, report);

        var result = await calibration;
        Assert.True(result.Success && result.Autosaved);
        Assert.Equal(12, result.OffsetX);
    }

    [Fact]
    public async Task RebootReturnsFalseWhenLinkCloses()
    {
        await using var fc = await FakeFc.StartAsync();
        var reboot = fc.Protocol.RebootAsync(FcRebootTarget.Application);

        await fc.NextAsync(MavlinkMessageIds.CommandLong);
        // The reboot is acked, then the FC side closes the ground end, so the protocol's read gets
        // 0, the reboot returns false and the link is reported closed.
        fc.Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(MavCommands.PreflightRebootShutdown, MavResult.Accepted));
        fc.Close();

        Assert.False(await reboot);
        Assert.True(fc.Protocol.IsLinkClosed);
    }
}
