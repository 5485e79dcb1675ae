namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// A running supervised SITL child. Disposing (or <see cref="StopAsync"/>) stops the child.
/// </summary>
public interface ISitlRun : IAsyncDisposable
{
    /// <summary>Completes with the child's exit code when it ends.</summary>
    public Task<int> Completion { get; }

    /// <summary>Stops the child if it's still running.</summary>
    public Task StopAsync(CancellationToken cancellationToken);
}
