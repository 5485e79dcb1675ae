/*
 * Wraps a Core chart series as one live-chart series and adds a display name, a unit and a brush
 * and pen. The colour comes from the series' colour slot. Staleness is taken from the linked
 * telemetry row, and a series that has no row counts as stale.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Fenbetix.Core;
using Fenbetix.Core.Tuning;

namespace Fenbetix.ViewModels;

/// <summary>
/// 선택한 텔레메트리 채널 하나의 다이어그램 상태이다.
/// 원본 흐름과 보관 정책은 Core의 TelemetryChartSeries가 맡고, 여기에는 색상과 표시 메타데이터만 둔다.
/// </summary>
public sealed class TelemetryChartSeriesViewModel : ILiveChartSeries
{
    internal TelemetryChartSeriesViewModel(TelemetryChartSeries series, string displayName, string unit)
    {
        Series = series;
        DisplayName = displayName;
        Unit = unit;

        (byte r, byte g, byte b) = TuningChartPresets.GetColorForIndex(series.ColorSlot);
        // The same brush fills the legend and backs the 1.5-wide line pen, so both always use the
        // same colour.
        ImmutableSolidColorBrush brush = new(Color.FromRgb(r, g, b));
        Brush = brush;
        Pen = new ImmutablePen(brush, 1.5);
    }

    internal TelemetryChartSeries Series { get; }
    /// <summary>
    /// Null for series restored from settings until a sample for the channel arrives, and again
    /// after the row list is reset.
    /// </summary>
    internal TelemetryRowViewModel? Row { get; set; }

    public string Channel => Series.Channel;
    public string DisplayName { get; }
    public string LegendLabel => DisplayName;
    public bool IsSelected => true;
    public TimeSeriesBuffer TimeSeriesBuffer => Series.Buffer;
    public IPen? Pen { get; }
    public IBrush? Brush { get; }
    public double CurrentValue => Series.LatestValue;

    /// <summary>
    /// The setter is internal so the chart model can fill in the unit from the first sample when a
    /// restored series starts with an empty one.
    /// </summary>
    public string Unit { get; internal set; }
    public bool IsStale => Row is null || Row.IsStale;
}
