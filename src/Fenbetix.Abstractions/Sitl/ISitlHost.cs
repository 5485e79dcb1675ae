namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// Launches and supervises a SITL (software-in-the-loop) simulator child, either the bundled one or one built
/// inside a WSL distro.
/// </summary>
public interface ISitlHost
{
    /// <summary>Whether the bundled child can run at all. Cheap/local; does not launch anything.</summary>
    public bool IsAvailable { get; }

    /// <summary>Whether a WSL distro is reachable.</summary>
    public bool IsWslAvailable { get; }

    /// <summary>The build the bundled child reports, e.g. `"arducopter V4.7.0-dev"`, or `null` when it isn't
    /// known.</summary>
    public string? BundledBuild { get; }

    /// <summary>Starts the bundled child with <paramref name="request"/>. Returns a handle to stop/supervise it.</summary>
    public Task<ISitlRun> StartBundledAsync(SitlBundledRunRequest request, Action<string>? output, CancellationToken cancellationToken);

    /// <summary>The installed WSL distros. Empty when WSL is absent or reports none.</summary>
    public Task<IReadOnlyList<string>> ListDistrosAsync(CancellationToken cancellationToken);

    /// <summary>Step 1: imports the source tree into <paramref name="request"/>'s distro.</summary>
    public Task<SitlStepResult> ImportAsync(SitlImportRequest request, Action<string>? output, CancellationToken cancellationToken);

    /// <summary>Step 2: builds SITL in the imported copy.</summary>
    public Task<SitlStepResult> BuildAsync(SitlBuildRequest request, Action<string>? output, CancellationToken cancellationToken);

    /// <summary>Step 3: starts the SITL child inside the distro. Returns a handle to stop it.</summary>
    public Task<ISitlRun> StartAsync(SitlRunRequest request, Action<string>? output, CancellationToken cancellationToken);
}
