/*
 * Checks the sample window and CSV output of TelemetryRecorder. Also checks that the embedded
 * parameter metadata table is complete, matches its declared hash and marks calibration values
 * read-only.
 */
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Tests.Core;

public class TelemetryAndMetadataTests
{
    [Fact]
    public void RecorderWritesCsvAndStopsAtItsLimit()
    {
        var start = DateTimeOffset.UnixEpoch;
        // With maxSamples 2, Add is refused before Start and for samples stamped before the start
        // time.
        var recorder = new TelemetryRecorder(maxSamples: 2);
        Assert.False(recorder.Add(new TelemetrySample("att.roll", 1, "°", start)));

        recorder.Start(start);
        // 시작 전에 받은 값은 기록에 들지 않는다.
        Assert.False(recorder.Add(new TelemetrySample("att.roll", 0.5, "°", start.AddSeconds(-0.063))));
        // These two samples fill the limit of 2, which ends recording and marks the record
        // truncated.
        recorder.Add(new TelemetrySample("att.roll", 1.5, "°", start.AddSeconds(0.5)));
        recorder.Add(new TelemetrySample("hud.alt", 12, "m", start.AddSeconds(1)));

        Assert.False(recorder.IsRecording);
        Assert.True(recorder.IsTruncated);
        var lines = recorder.ToCsv().TrimEnd('\n').Split('\n');
        Assert.Equal("elapsed_s,time,channel,value,unit", lines[0]);
        // elapsed_s is seconds since Start with three decimals, so 0.5 s prints as 0.500. time is
        // printed in round-trip ISO form with its offset.
        Assert.Equal("0.500,1970-01-01T00:00:00.5000000+00:00,att.roll,1.5,°", lines[1]);
        Assert.StartsWith("1.000,", lines[2]);
    }

    [Fact]
    public void EmbeddedMetadataDescribesEveryIndexOnceAndMatchesItsDeclaredHash()
    {
        var table = ParameterMetadataTable.LoadEmbedded();
        var all = table.Describe().ToList();

        // Indices must run from 0 to Count-1 in order, with no gaps or repeats.
        Assert.Equal(Enumerable.Range(0, all.Count), all.Select(d => d.Index));
        Assert.Equal(table.DeclaredHash, table.ComputeTableHash());
        Assert.True(table.Describe("COMPASS_OFS_X", -1).IsReadOnly); // 보정값은 보정 명령으로만 바뀐다
        // An unknown name still gets a descriptor, but with no default.
        Assert.Null(table.Describe("NO_SUCH_PARAM", -1).Default);
    }
}
