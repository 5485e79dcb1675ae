using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Tuning;

namespace Fenbetix.ViewModels.Tuning;

/// <summary>
/// 튜닝 차트의 채널 선택 버튼 하나이자 그래프 한 선. 켜져 있는 채널만 그래프에 그린다.
/// </summary>
public sealed partial class TuningChartChannelViewModel : ObservableObject, ILiveChartSeries
{
    /// <summary>한 선이 보관하는 점의 수 — 가장 긴 시간 창(60초)을 50 Hz로 채우는 양.</summary>
    private const int BufferCapacity = 3000;

    private readonly Action _onSelectionChanged;

    public TuningChartChannelViewModel(string channel, string displayName, string unit, Color color,
        bool isSelected, Action onSelectionChanged)
    {
        Channel = channel;
        DisplayName = displayName;
        // These fields are set directly, bypassing the generated setters, so onSelectionChanged
        // does not run during construction.
        _unit = unit;
        _isSelected = isSelected;
        _onSelectionChanged = onSelectionChanged;
        TimeSeriesBuffer = new TimeSeriesBuffer(BufferCapacity, channel);
        ImmutableSolidColorBrush brush = new(color);
        Brush = brush;
        // The brush and pen are created once per channel and reused for every redraw.
        Pen = new ImmutablePen(brush, 1.5);
    }

    public string Channel { get; }
    public string DisplayName { get; }
    public string LegendLabel => DisplayName;
    public TimeSeriesBuffer TimeSeriesBuffer { get; }
    public IPen Pen { get; }
    public IBrush Brush { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueText))]
    private double _currentValue = double.NaN;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueText))]
    private string _unit;

    /// <summary>버튼에 보이는 마지막 값.</summary>
    public string ValueText => double.IsNaN(CurrentValue) ? "—" : $"{CurrentValue:0.###} {Unit}";

    /// <summary>마지막 값을 받는다. 단위는 텔레메트리가 주면 그것으로 바꾼다(진동 지표는 고정 단위를 쓴다).</summary>
    public void UpdateValue(double value, string? unit)
    {
        CurrentValue = value;
        // Vibration channels always keep the unit given at construction. An empty telemetry unit
        // never replaces the current one.
        if (!string.IsNullOrEmpty(unit) && !TuningChartPresets.IsVibrationChannel(Channel))
        {
            Unit = unit;
        }
    }

    /// <summary>
    /// This runs on every later change of IsSelected, including changes made from code.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}
