/*
 * Keeps the set of telemetry channels shown on the chart, up to the limit of the Core selection.
 * Each one is paired with a series view model linked to its telemetry row. Samples from the owner
 * are recorded one by one into the selected series, then pruned and redrawn once for each batch. A
 * reset of the row list drops the old data and the row links. Every change of selection or time
 * window bumps DataVersion and is written back to the owner's UI settings, and RestoreSaved
 * rebuilds the selection from those settings.
 */
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Tuning;

namespace Fenbetix.ViewModels;

/// <summary>
/// 텔레메트리 탭의 다이어그램 상태이다. 원본 보관·선택 정책은 Core가 맡고, 디바이스/UI 연동은 MainViewModel에 맡긴다.
/// </summary>
public sealed partial class TelemetryChartViewModel : ObservableObject, ILiveChartSource, IDisposable
{
    /// <summary>
    /// The Core selection owns the sample buffers and decides whether a channel may be added;
    /// MaxSeries reports its limit.
    /// </summary>
    private readonly TelemetryChartSelection _selection = new(6);

    public TelemetryChartViewModel(MainViewModel owner)
    {
        Owner = owner;
        Owner.TelemetryApplied += OnTelemetryApplied;
        Owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        Owner.Telemetry.CollectionChanged += OnTelemetryRowsChanged;
    }

    public MainViewModel Owner { get; }
    public ObservableCollection<TelemetryChartSeriesViewModel> Series { get; } = new();

    public event Action? RequestChartRedraw;

    public IReadOnlyList<ILiveChartSeries> ChartSeries => Series;
    public int MaxSeries => _selection.MaxSeries;
    public IReadOnlyList<double> TimeWindowOptions => TuningChartPresets.TimeWindowOptions;
    public bool HasSeries => Series.Count > 0;
    public bool IsChartVisible { get; set; }

    /// <summary>다시 그려야 할 때마다 증가한다.</summary>
    public long DataVersion { get; private set; }

    /// <summary>같은 축에서는 한 단위만 비교하도록 단위별 레인으로 나눈다.</summary>
    public bool SplitLanesByUnit => true;

    [ObservableProperty]
    private double _selectedTimeWindow = 30.0;

    [ObservableProperty]
    private string _notice = string.Empty;

    public bool Contains(string channel) => _selection.Contains(channel);

    public void ToggleChannel(TelemetryRowViewModel row)
    {
        TelemetryChartSeriesViewModel? existing = FindSeries(row.Channel);
        // Picking a channel that is already charted removes it, so one command both adds and
        // removes.
        if (existing is not null)
        {
            RemoveSeries(existing);
            return;
        }

        if (!_selection.TryAdd(row.Channel, out TelemetryChartSeries? series))
        {
            // The message assumes the only reason for a refusal is the series limit.
            Notice = $"그래프에는 {MaxSeries}개까지 올릴 수 있습니다. 하나를 빼고 다시 고르세요.";
            return;
        }

        // Seeds the new series with the row's last value so the chart doesn't start empty; a row
        // that has never received a sample is skipped.
        if (row.ReceivedAt != default)
            _selection.Record(row.Channel, ToSeconds(row.ReceivedAt), row.Value);

        TelemetryChartSeriesViewModel item = new(series, row.DisplayName, row.Unit) { Row = row };
        row.IsCharted = true;
        Series.Add(item);
        Notice = string.Empty;
        SelectionChanged();
    }

    [RelayCommand]
    private void RemoveSeries(TelemetryChartSeriesViewModel? series)
    {
        // Returns early when the selection does not hold the channel, so the collection, the row
        // flag and the saved settings stay unchanged.
        if (series is null || !_selection.Remove(series.Channel))
            return;

        if (series.Row is { } row)
            row.IsCharted = false;

        Series.Remove(series);
        Notice = string.Empty;
        SelectionChanged();
    }

    [RelayCommand]
    private void ClearSeries()
    {
        // Row flags are cleared before the collection is emptied, while the series still point at
        // their rows.
        foreach (TelemetryChartSeriesViewModel series in Series)
        {
            if (series.Row is { } row)
                row.IsCharted = false;
        }
        _selection.Clear();
        Series.Clear();
        Notice = string.Empty;
        SelectionChanged();
    }

    internal void RestoreSaved(IReadOnlyList<string> channels, double? timeWindowSeconds)
    {
        // A saved window is used only if it is one of the offered options; setting it also saves
        // it again through OnSelectedTimeWindowChanged.
        if (timeWindowSeconds is { } window && TimeWindowOptions.Contains(window))
            SelectedTimeWindow = window;

        foreach (string channel in channels ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(channel) || !_selection.TryAdd(channel, out TelemetryChartSeries? series))
                continue;

            // Restored series have no row and an empty unit; OnTelemetryApplied fills both in when
            // the first sample for that channel arrives.
            Series.Add(new TelemetryChartSeriesViewModel(
                series,
                TelemetryLayout.ItemOf(channel).Title,
                string.Empty));
        }

        if (Series.Count > 0)
            SelectionChanged();
    }

    private TelemetryChartSeriesViewModel? FindSeries(string channel)
    {
        for (int i = 0; i < Series.Count; i++)
        {
            if (Series[i].Channel == channel)
                return Series[i];
        }
        return null;
    }

    private void SelectionChanged()
    {
        OnPropertyChanged(nameof(HasSeries));
        Redraw();
        string[] channels = Series.Select(s => s.Channel).ToArray();
        // Saves a snapshot array of the channels in display order, so later changes to the
        // collection don't affect the stored list.
        Owner.UpdateUiSettings(ui => ui with { ChartChannels = channels });
    }

    partial void OnSelectedTimeWindowChanged(double value)
    {
        Redraw();
        Owner.UpdateUiSettings(ui => ui with { ChartTimeWindowSeconds = value });
    }

    private void Redraw()
    {
        // The version goes up even when the chart is hidden, so a chart shown later can tell that
        // its data has changed.
        DataVersion++;
        if (IsChartVisible)
            RequestChartRedraw?.Invoke();
    }

    private void OnTelemetryApplied(TelemetrySample sample)
    {
        // With no channels selected there is nothing to record, which skips the per-sample work.
        if (_selection.Count == 0 || _isDisposed)
            return;

        double time = ToSeconds(sample.ReceivedAt);
        // A false result means the sample was not stored, for example because its channel is not
        // charted, and then it is ignored.
        if (!_selection.Record(sample.Channel, time, sample.Value))
            return;

        _hasNewData = true;
        if (time > _latestTime)
            _latestTime = time;

        TelemetryChartSeriesViewModel? item = FindSeries(sample.Channel);
        // Only series that have no row yet, such as restored ones, go on to be linked here.
        if (item is null || item.Row is not null)
            return;

        item.Row = Owner.FindTelemetryRow(sample.Channel);
        if (item.Row is not null)
            item.Row.IsCharted = true;
        if (item.Unit.Length == 0)
            item.Unit = sample.Unit;
    }

    /// <summary>
    /// 끊긴 시리즈의 범례를 흐리게 칠한다. 시리즈별 끊김 상태를 비트마스크로 모아, 그 마스크가 바뀔 때만 다시 그린다.
    /// </summary>
    public void RefreshLegendStaleness()
    {
        ulong mask = 0;
        // Only the first 64 series get a bit; for example, if series 0 and 2 are stale the mask is
        // 5.
        for (int i = 0; i < Series.Count && i < sizeof(ulong) * 8; i++)
        {
            if (Series[i].IsStale)
                mask |= 1UL << i;
        }
        if (mask != _staleMask)
        {
            _staleMask = mask;
            Redraw();
        }
    }

    private void OnTelemetryBatchApplied()
    {
        // Several samples are applied before a batch event, so pruning and redrawing happen once
        // for each batch that brought new data.
        if (!_hasNewData)
            return;

        _hasNewData = false;
        // Old points are pruned against the newest sample time seen, not the wall clock.
        _selection.Prune(_latestTime);
        Redraw();
    }

    private void OnTelemetryRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only a Reset matters here; adding or removing single rows leaves the chart alone.
        if (e.Action != NotifyCollectionChangedAction.Reset)
            return;

        // 행 목록이 초기화되면 예전 원본·시간축과 행 연결을 버린다.
        _selection.ClearData();
        // Resetting the newest time lets data with earlier timestamps be pruned correctly after
        // the reset.
        _latestTime = 0;
        foreach (TelemetryChartSeriesViewModel series in Series)
            series.Row = null;
        Redraw();
    }

    /// <summary>
    /// Keeps milliseconds as a fraction, so 1500 ms becomes 1.5 seconds.
    /// </summary>
    private static double ToSeconds(DateTimeOffset time) => time.ToUnixTimeMilliseconds() / 1000.0;

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        Owner.TelemetryApplied -= OnTelemetryApplied;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.Telemetry.CollectionChanged -= OnTelemetryRowsChanged;
    }

    /// <summary>
    /// Set by each recorded sample and cleared by each batch event.
    /// </summary>
    private bool _hasNewData;
    private double _latestTime;
    private bool _isDisposed;
    /// <summary>
    /// Remembers the last stale bit pattern so the legend is redrawn only when it changes.
    /// </summary>
    private ulong _staleMask;
}
