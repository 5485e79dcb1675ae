namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// A run request for the bundled SITL simulator: no git or build work.
/// </summary>
public sealed record SitlBundledRunRequest(int BasePort, int DurationSeconds, IReadOnlyList<KeyValuePair<string, string>>? Environment);
