/*
 * Builds a parameter store from the metadata table, then serves telemetry, bulk reads and single
 * writes against it. The constructor fills `_values` and the read and write methods share it.
 * Every pause goes through `_time`, so with a fake clock each awaited delay finishes only when
 * that clock is advanced.
 */
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Core.Simulation;

/// <summary>
/// 실제 기체 없이 GCS 전체를 돌리기 위한 가짜 프로토콜.
/// 연결 직후 계기판이 값을 흘리고, 파라미터는 가짜 스토어에서 읽고 쓰며, 파라미터 전체를 한 번에 읽는 작업도 지원한다.
/// 시간 원천은 주입된 TimeProvider라 테스트에서는 가짜 시계로 끝까지 돌릴 수 있다.
/// </summary>
public sealed class SimulatedProtocol : IVehicleProtocol, IAsyncDisposable
{
    private readonly List<ParameterDescriptor> _descriptors;
    private readonly TimeProvider _time;
    /// <summary>
    /// Keyed by descriptor Index. If two descriptors share an Index, they share one slot.
    /// </summary>
    private readonly Dictionary<int, double> _values = new();
    /// <summary>
    /// The fixed seed makes the throttle jitter sequence repeat from run to run.
    /// </summary>
    private readonly Random _random = new(20260919);

    public SimulatedProtocol(ParameterMetadataTable metadata, TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _descriptors = metadata.Describe().ToList();
        // A descriptor with no Default starts at 0.0. With duplicate indexes, the last
        // descriptor's default wins.
        foreach (ParameterDescriptor descriptor in _descriptors)
            _values[descriptor.Index] = descriptor.Default ?? 0.0;
    }

    public string Name => "시뮬레이터";
    public bool SupportsExplicitSave => true;

    public Task StartAsync(ILink link, CancellationToken cancellationToken) => Task.CompletedTask;

    public async IAsyncEnumerable<TelemetrySample> ReadTelemetryAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        DateTimeOffset start = _time.GetUtcNow();
        while (!cancellationToken.IsCancellationRequested)
        {
            DateTimeOffset now = _time.GetUtcNow();
            // Elapsed time counts from the first call, so each new enumeration restarts the
            // waveforms at zero.
            double elapsed = (now - start).TotalSeconds;
            yield return new TelemetrySample("att.roll", 12 * Math.Sin(elapsed * 0.7), "°", now);
            yield return new TelemetrySample("att.pitch", 8 * Math.Sin(elapsed * 0.4 + 1), "°", now);
            // Yaw spins at 9°/s and wraps. For example, at 50 s, 450 % 360 gives 90°.
            yield return new TelemetrySample("att.yaw", elapsed * 9 % 360, "°", now);
            yield return new TelemetrySample("hud.groundspeed", Math.Abs(3 * Math.Sin(elapsed * 0.2)), "m/s", now);
            yield return new TelemetrySample("hud.alt", 10 + 4 * Math.Sin(elapsed * 0.15), "m", now);
            yield return new TelemetrySample("hud.climb", 0.6 * Math.Cos(elapsed * 0.15), "m/s", now);
            // Next(0, 6) returns 0 to 5, so throttle stays within 45 to 50%.
            yield return new TelemetrySample("hud.throttle", 45 + _random.Next(0, 6), "%", now);
            for (int channel = 1; channel <= 8; channel++)
                yield return new TelemetrySample($"rc.ch{channel}", 1500 + 200 * Math.Sin(elapsed * 0.5 + channel), "us", now);
            // Cancelling during the wait ends the stream quietly instead of throwing to the
            // consumer.
            try { await Task.Delay(TimeSpan.FromMilliseconds(100), _time, cancellationToken); }
            catch (OperationCanceledException) { yield break; }
        }
    }

    public async Task<IReadOnlyList<ParameterReading>> ReadAllParametersAsync(IProgress<(int Read, int Expected)>? progress, CancellationToken cancellationToken)
    {
        DateTimeOffset now = _time.GetUtcNow();
        var result = new List<ParameterReading>(_descriptors.Count);
        foreach (ParameterDescriptor descriptor in _descriptors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(new ParameterReading(descriptor, _values[descriptor.Index], now));
            // Progress is reported after each add, running 1/N through N/N. Empty metadata gives
            // no reports and an empty list.
            progress?.Report((result.Count, _descriptors.Count));
            await Task.Delay(TimeSpan.FromMilliseconds(4), _time, cancellationToken);
        }
        return result;
    }

    public async Task<ParameterReading> WriteParameterAsync(ParameterDescriptor descriptor, double value, CancellationToken cancellationToken)
    {
        // The read-only check runs before the delay, so rejection comes immediately without
        // waiting.
        if (descriptor.IsReadOnly)
            throw new InvalidOperationException($"'{descriptor.Name}'은 읽기 전용 파라미터라 쓸 수 없습니다.");
        await Task.Delay(TimeSpan.FromMilliseconds(15), _time, cancellationToken);
        // Both the stored and returned values are rounded to single precision, so 0.1 comes back
        // as about 0.10000000149.
        _values[descriptor.Index] = (float)value;
        return new ParameterReading(descriptor, (float)value, _time.GetUtcNow());
    }

    public Task SaveParametersAsync(CancellationToken cancellationToken)
        => Task.Delay(TimeSpan.FromMilliseconds(120), _time, cancellationToken);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
