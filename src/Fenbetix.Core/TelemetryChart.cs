/*
 * Keeps a bounded set of selected telemetry channels for charting, each with its own point buffer,
 * last value and color slot. TelemetryChartSelection holds every series in a list, kept in add
 * order, and in an ordinal dictionary for lookup. Toggle, TryAdd, Remove and Clear change which
 * channels are selected. Record stores values only for selected channels, and Prune drops points
 * older than 60 s before a time the caller passes in. A color slot is fixed when a series is
 * created, so sorting or removing other series never recolors it.
 */
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core.Tuning;

namespace Fenbetix.Core;

/// <summary>
/// 텔레메트리 차트 선택. 패널 종류를 추가하지 않는다.
/// 목록 정렬이 바뀔 때 곡선이 재활용되어 색이 뒤집히지 않는다.
/// </summary>
public sealed class TelemetryChartSeries
{
    /// <summary>
    /// The constructor is internal, so series are created only by TelemetryChartSelection.TryAdd,
    /// which also picks the color slot.
    /// </summary>
    internal TelemetryChartSeries(string channel, int colorSlot, int capacity)
    {
        Channel = channel;
        ColorSlot = colorSlot;
        Buffer = new TimeSeriesBuffer(capacity, channel);
    }

    public string Channel { get; }

    /// <summary>색·대시 인덱스. 목록 정렬이 바뀌어도 값 하나의 곡선이 따라간다.</summary>
    public int ColorSlot { get; }

    /// <summary>시간 기준으로 보관한다.</summary>
    public TimeSeriesBuffer Buffer { get; }

    /// <summary>
    /// 마지막으로 기록한 값(보드가 보낸 물리량).
    /// </summary>
    public double LatestValue { get; internal set; } = double.NaN;
}

public sealed class TelemetryChartSelection
{
    /// <summary>곡선 하나가 보관하는 점의 수.</summary>
    public const int BufferCapacity = 1200;

    public const int DefaultMaxSeries = 6;

    /// <summary>보관·표시 구간(초).</summary>
    public const double MaxWindowSeconds = 60d;

    /// <summary>
    /// This list and the dictionary below must always hold the same series objects, so every add,
    /// remove and clear updates both.
    /// </summary>
    private readonly List<TelemetryChartSeries> _series = new();
    private readonly Dictionary<string, TelemetryChartSeries> _byChannel = new(StringComparer.Ordinal);

    public TelemetryChartSelection(int maxSeries = DefaultMaxSeries)
    {
        if (maxSeries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxSeries), "최대 개수는 1 이상이어야 합니다.");
        }

        MaxSeries = maxSeries;
    }

    /// <summary>동시에 비교할 최대 개수.</summary>
    public int MaxSeries { get; }

    public IReadOnlyList<TelemetryChartSeries> Series => _series;
    public int Count => _series.Count;
    public bool IsFull => _series.Count >= MaxSeries;

    public bool Contains(string channel) => _byChannel.ContainsKey(channel);

    public TelemetryChartSeries? Find(string channel) => _byChannel.GetValueOrDefault(channel);

    /// <summary>눌러 켜고, 다시 누르면 끈다.</summary>
    public TelemetryChartToggleResult Toggle(string channel)
    {
        if (Remove(channel)) return TelemetryChartToggleResult.Removed;
        // Remove runs first, so a channel that is already selected is switched off; otherwise
        // TryAdd either adds it or reports Full.
        return TryAdd(channel, out _) ? TelemetryChartToggleResult.Added : TelemetryChartToggleResult.Full;
    }

    public bool TryAdd(string channel, out TelemetryChartSeries series)
    {
        ArgumentException.ThrowIfNullOrEmpty(channel);

        // Adding a channel that is already selected returns the existing series and reports
        // success, without using a new color slot.
        if (_byChannel.TryGetValue(channel, out var existing))
        {
            series = existing;
            return true;
        }

        if (IsFull)
        {
            // When the selection is full, series is null despite its non-nullable type, so callers
            // must check the return value first.
            series = null!;
            return false;
        }

        series = new TelemetryChartSeries(channel, FreeColorSlot(), BufferCapacity);
        _series.Add(series);
        _byChannel[channel] = series;
        return true;
    }

    public bool Remove(string channel)
    {
        if (!_byChannel.Remove(channel, out var existing)) return false;
        // Removing a series frees its color slot, which the next TryAdd can reuse.
        _series.Remove(existing);
        return true;
    }

    public void Clear()
    {
        _series.Clear();
        _byChannel.Clear();
    }

    /// <summary>
    /// 선택한 값만 기록한다.
    /// <c>true</c>는 곡선에 들어간 값이다.
    /// </summary>
    public bool Record(string channel, double time, double value)
    {
        // Values for channels that are not selected are dropped, and the method returns false.
        if (_series.Count == 0 || !_byChannel.TryGetValue(channel, out var series)) return false;
        series.Buffer.Add(time, value);
        series.LatestValue = value;
        return true;
    }

    /// <summary>보관 구간(<see cref="MaxWindowSeconds"/>) 밖의 점을 버린다.</summary>
    public void Prune(double now)
    {
        // With now = 100, the cutoff passed to each buffer is 40.
        var until = now - MaxWindowSeconds;
        foreach (var series in _series) series.Buffer.PruneOlderThan(until);
    }

    public void ClearData()
    {
        foreach (var s in _series)
        {
            s.Buffer.Clear();
            s.LatestValue = double.NaN;
        }
    }

    /// <summary>
    /// Returns the lowest slot that no current series uses. For example, if series use slots 0, 1
    /// and 2 and slot 1 is removed, the next slot is 1. The loop always ends because only finitely
    /// many slots are in use.
    /// </summary>
    private int FreeColorSlot()
    {
        for (var slot = 0; ; slot++)
        {
            var taken = false;
            foreach (var s in _series)
            {
                if (s.ColorSlot != slot) continue;
                taken = true;
                break;
            }

            if (!taken) return slot;
        }
    }
}
