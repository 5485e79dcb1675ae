/*
 * Round-trips parameter files. A binary ParamPack built with defaults must parse back to the same
 * entries. A formatted parameter text file must parse back with its header skipped and bad lines
 * reported. A restore plan must sort file entries against the current values.
 */
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Tests.Core;

public class ParameterFilesTests
{
    /// <summary>
    /// Builds a Single-typed reading with no metadata, stamped at the Unix epoch.
    /// </summary>
    private static ParameterReading Reading(int index, string name, double value) =>
        new(new ParameterDescriptor(index, name, ParameterValueType.Single, null, null, null, null, null, false),
            value, DateTimeOffset.UnixEpoch);

    [Fact]
    public void ParamPackParsesWhatWasBuilt()
    {
        var bytes = ParamPack.Build(
        [
            new ParamPackEntry("ATC_RAT_RLL_P", 0.135, ParamPackType.Float, 0.135),
            new ParamPackEntry("ATC_RAT_RLL_I", 0.09, ParamPackType.Float, 0.135),
            new ParamPackEntry("FRAME_CLASS", 1, ParamPackType.Int8, 1),
        ], withDefaults: true);

        var pack = ParamPack.Parse(bytes);

        Assert.True(pack.WithDefaults);
        Assert.Equal(["ATC_RAT_RLL_P", "ATC_RAT_RLL_I", "FRAME_CLASS"], pack.Entries.Select(e => e.Name));
        // Values come back at float precision, so they are compared as float.
        Assert.Equal(0.09f, (float)pack.Entries[1].Value);
        Assert.Equal(0.135f, (float)pack.Entries[1].Default!.Value);
        Assert.Equal(ParamPackType.Int8, pack.Entries[2].Type);
    }

    [Fact]
    public void FormattedFileParsesBackWithHeaderCommentsSkipped()
    {
        // Readings are passed B first, yet the parse below yields A first; A has both the lower
        // index and the lower name.
        var text = ParameterFile.Format([Reading(1, "B_PARAM", 0.1), Reading(0, "A_PARAM", 3)], "1.0", 0x1234, DateTimeOffset.UnixEpoch);

        // One unparsable line is appended; it must land in Errors without stopping the other
        // entries.
        var parsed = ParameterRestore.Parse(text + "BROKEN LINE HERE\n");

        // 0.1 comes back as the float 0.1f widened to double.
        Assert.Equal([("A_PARAM", 3.0), ("B_PARAM", (double)0.1f)], parsed.Entries.Select(e => (e.Name, (double)(float)e.Value)));
        Assert.Single(parsed.Errors);
    }

    [Fact]
    public void RestorePlanSeparatesChangedUnknownAndReadOnly()
    {
        var file = ParameterRestore.Parse("A,1\nB,5\nRO,9\nGHOST,1\n").Entries;

        // A=1 matches the file, so it counts as unchanged, and B moving from 2 to 5 is the only
        // change. RO differs but is read-only, so it is skipped. GHOST exists only in the file and
        // C only on the FC.
        var plan = ParameterRestore.Plan([("A", 1), ("B", 2), ("RO", 3), ("C", 4)], file, name => name == "RO");

        Assert.Equal([new ParameterChange("B", 2, 5)], plan.Changes);
        Assert.Equal(1, plan.UnchangedCount);
        Assert.Equal(["GHOST"], plan.OnlyInFile);
        Assert.Equal(["C"], plan.NotInFile);
        Assert.Equal(["RO"], plan.SkippedReadOnly);
    }
}
