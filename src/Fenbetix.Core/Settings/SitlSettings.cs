namespace Fenbetix.Core.Settings;

/// <summary>
/// Persisted state of the simulation wizard. Every field is optional.
/// </summary>
public sealed record SitlSettings
{
    public string? Distro { get; init; }

    public string? WorkFolder { get; init; }

    // Where the source clone lives on the Windows side.
    public string? WindowsClonePath { get; init; }

    /// <summary>
    /// Free text. Nothing in this record checks that it names a real branch, tag or commit.
    /// </summary>
    public string? GitRef { get; init; }

    // Reuse the commit currently checked out in the Windows clone.
    public bool? UseLocalHead { get; init; }

    // Build from an existing clone instead of cloning.
    public bool? UseExistingFolder { get; init; }

    // Path to an already-cloned folder.
    public string? ExistingFolder { get; init; }

    // Simulated sensors.
    public bool? Bmp581 { get; init; }

    public bool? Mmc5983 { get; init; }

    // Base port for the simulator, stored as a string.
    public string? BasePort { get; init; }

    /// <summary>
    /// Stored as text like BasePort, so it may hold a value that does not parse. Validate it before
    /// use.
    /// </summary>
    public string? Duration { get; init; }

    // Connect to the simulator automatically once it is running.
    public bool? AutoConnect { get; init; }

    // Use the bundled sources instead of cloning.
    public bool? UseBundled { get; init; }

    // Launch arguments that are plain switches (no value).
    public IReadOnlyList<string>? Flags { get; init; }

    // Launch arguments that take a value.
    public IReadOnlyDictionary<string, string>? Values { get; init; }
}
