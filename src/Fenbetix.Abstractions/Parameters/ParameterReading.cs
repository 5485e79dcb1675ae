using System.Collections;
using System.Collections.ObjectModel;

namespace Fenbetix.Abstractions.Parameters;

/// <summary>One parameter's metadata (see <see cref="ParameterDescriptor"/>) paired with its read value.</summary>
/// <param name="Descriptor">The parameter's static metadata.</param>
/// <param name="Value">The parameter's value, widened to `double` per the parameter's <see cref="ParameterDescriptor.Type"/>.</param>
/// <param name="ReadAt">When the value was read from the FC.</param>
public sealed record ParameterReading(ParameterDescriptor Descriptor, double Value, DateTimeOffset ReadAt);

/// <summary>
/// Which transport produced a full-table read, so the caller can tell whether the `MAV_FTP` path was taken.
/// </summary>
public enum ParameterReadMethod
{
    /// <summary>Standard `PARAM_REQUEST_LIST` parameter streaming.</summary>
    List,

    /// <summary>`MAV_FTP` parameter file transfer (see <see cref="ParameterReadResult.FtpFallbackReason"/> for why,
    /// when it was a fallback).</summary>
    Ftp,
}

/// <summary>
/// The result of a full-table parameter read. It carries the parameters read and how many parameters the FC
/// reports it holds. It also records which transport produced the result and which indices are still missing when
/// the result isn't complete, so the caller can expose the completeness state and retry the missing indices.
/// </summary>
public sealed class ParameterReadResult : IReadOnlyList<ParameterReading>
{
    private readonly IReadOnlyList<ParameterReading> _readings;

    /// <summary>
    /// Creates the result.
    /// </summary>
    /// <param name="readings">The parameters read (in any order — typically the order the FC sent).</param>
    /// <param name="expectedCount">How many parameters the FC reports it holds.</param>
    public ParameterReadResult(IReadOnlyList<ParameterReading> readings, int expectedCount)
    {
        // The list is kept by reference, so Count and the indexer follow later changes to it.
        // MissingIndices is fixed once, at construction.
        _readings = readings;
        ExpectedCount = expectedCount;

        // Missing indices are derived from the indices actually read, in ascending order.
        var have = new HashSet<int>(readings.Select(static r => r.Descriptor.Index));
        var missing = new List<int>();
        // Math.Max keeps Enumerable.Range from throwing on a negative count. A zero or negative
        // expectedCount gives no missing indices, so IsComplete is true. Example: expectedCount 5
        // and read indices 0, 1, 3, 3, 7 give missing [2, 4]. The duplicate and the out-of-range 7
        // are ignored, yet Count is 5.
        missing.AddRange(Enumerable.Range(0, Math.Max(0, expectedCount)).Where(i => !have.Contains(i)));
        // The read-only wrapper stops callers from casting MissingIndices back to List<int> and
        // changing it.
        MissingIndices = new ReadOnlyCollection<int>(missing);
    }

    /// <summary>How many parameters the FC reports it holds.</summary>
    public int ExpectedCount { get; }

    /// <summary>The parameter indices that were *not* read (in ascending order) — what the caller retries. Empty
    /// when <see cref="IsComplete"/> is `true`.</summary>
    public IReadOnlyList<int> MissingIndices { get; }

    /// <summary>Whether the result covers every index `0..ExpectedCount-1`. `false` means the caller should retry
    /// the missing indices before treating the table as fully populated.</summary>
    public bool IsComplete => MissingIndices.Count == 0;

    /// <summary>Which transport produced this result.</summary>
    public ParameterReadMethod Method { get; init; }

    /// <summary>
    /// When <see cref="Method"/> is <see cref="ParameterReadMethod.Ftp"/> because the normal list read fell short,
    /// this records *why* the fallback was triggered, so it can be shown to the pilot. `null` when no reason applies.
    /// </summary>
    public string? FtpFallbackReason { get; init; }

    /// <inheritdoc />
    public int Count => _readings.Count;

    /// <inheritdoc />
    public ParameterReading this[int index] => _readings[index];

    /// <inheritdoc />
    public IEnumerator<ParameterReading> GetEnumerator() => _readings.GetEnumerator();

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
