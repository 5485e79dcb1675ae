using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Abstractions.Telemetry;

namespace Fenbetix.Abstractions;

/// <summary>
/// A vehicle protocol running over an open <see cref="ILink"/>. Implementations are protocol layers, not
/// transports — where the bytes go is the <see cref="ILink"/>'s concern. Exposes read-only telemetry sampling and
/// flight-controller parameter traffic.
/// </summary>
public interface IVehicleProtocol : IAsyncDisposable
{
    /// <summary>Short human label, e.g. `"MAVLink v2"`, for the footer / diagnostics.</summary>
    public string Name { get; }

    /// <summary>
    /// Starts the protocol over <paramref name="link"/>. Telemetry and parameter reads/writes become available
    /// only after this returns.
    /// </summary>
    /// <param name="link">An already-open link. The protocol reads/writes on it until
    /// <see cref="IAsyncDisposable.DisposeAsync"/>.</param>
    /// <param name="cancellationToken">Cancels the start.</param>
    public Task StartAsync(ILink link, CancellationToken cancellationToken);

    /// <summary>
    /// Continuously samples live telemetry off the inbound stream after <see cref="StartAsync"/>. The enumerator
    /// ends when <paramref name="cancellationToken"/> is cancelled or the protocol disposes.
    /// </summary>
    public IAsyncEnumerable<TelemetrySample> ReadTelemetryAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Reads the flight controller's full parameter table, reporting progress as (read, expected) counts.
    /// </summary>
    /// <param name="progress">Receives progress updates.</param>
    /// <param name="cancellationToken">Cancels the read.</param>
    public Task<IReadOnlyList<ParameterReading>> ReadAllParametersAsync(IProgress<(int Read, int Expected)>? progress, CancellationToken cancellationToken);

    /// <summary>
    /// Writes <paramref name="value"/> to the parameter described by <paramref name="descriptor"/> and returns the
    /// resulting reading.
    /// </summary>
    public Task<ParameterReading> WriteParameterAsync(ParameterDescriptor descriptor, double value, CancellationToken cancellationToken);

    /// <summary>Persists the written parameters on the flight controller.</summary>
    public Task SaveParametersAsync(CancellationToken cancellationToken);

    /// <summary>Whether the protocol needs <see cref="SaveParametersAsync"/> to persist parameter writes.</summary>
    public bool SupportsExplicitSave { get; }
}
