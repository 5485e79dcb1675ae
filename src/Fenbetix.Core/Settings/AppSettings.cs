namespace Fenbetix.Core.Settings;

/// <summary>
/// Root settings record. Add new top-level sections here.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Every section is nullable, so code that reads settings must treat null as an absent section
    /// rather than expect a default.
    /// </summary>
    public LastConnection? LastConnection { get; init; }

    public IReadOnlyList<string>? SerialDeviceHistory { get; init; }

    public WindowPlacement? Window { get; init; }

    public NavigationMapSettings? NavigationMap { get; init; }

    public UiSettings? Ui { get; init; }

    public StatusStripSettings? StatusStrip { get; init; }

    /// <summary>
    /// Simulation wizard state.
    /// </summary>
    public SitlSettings? Sitl { get; init; }

    /// <summary>
    /// Two-dock shell tiling.
    /// </summary>
    public ShellLayoutSettings? ShellLayout { get; init; }
}
