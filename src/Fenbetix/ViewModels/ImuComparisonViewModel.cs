/*
 * Collects IMU0 and IMU1 telemetry samples into seven fixed comparison rows plus sampling-rate and
 * loss figures, and republishes them as bindable text. Each incoming sample updates the stored
 * numbers and marks the model dirty. Row and status text is rebuilt in RefreshNow, which the
 * batch-applied event calls only when the telemetry tab's lazy-view check allows it. When the
 * owner becomes connected, all stored values, trackers and texts return to their empty state.
 * Dispose detaches the three owner event handlers once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core;

namespace Fenbetix.ViewModels;

/// <summary>
/// IMU0 과 IMU1 의 한 값 행 — 라벨, 단위, 두 값의 차(IMU0 − IMU1).
/// 차 표시 여부는 행 단위로 정한다 (온도처럼 차를 보이지 않는 행이 있다).
/// </summary>
public sealed partial class ImuComparisonRowViewModel : ObservableObject
{
    private readonly string _format;

    /// <summary>
    /// NaN means no value has been received yet. Format shows it as a dash, and RefreshNow's
    /// HasData test ignores it.
    /// </summary>
    internal double Imu0 = double.NaN;
    internal double Imu1 = double.NaN;

    [ObservableProperty] private string _imu0Text;
    [ObservableProperty] private string _imu1Text;
    [ObservableProperty] private string _differenceText;

    public ImuComparisonRowViewModel(string label, string unit, string format, bool showDifference)
    {
        _format = format;
        Label = label;
        Unit = unit;
        ShowDifference = showDifference;
        _imu0Text = "—";
        _imu1Text = "—";
        _differenceText = "—";
    }

    public string Label { get; }
    public string Unit { get; }
    public bool ShowDifference { get; }

    internal void Reset()
    {
        Imu0 = double.NaN;
        Imu1 = double.NaN;
        Refresh();
    }

    internal void Refresh()
    {
        Imu0Text = Format(Imu0, signed: false);
        Imu1Text = Format(Imu1, signed: false);
        // If either side is still NaN, the difference is NaN and shows as a dash, so a difference
        // appears only once both IMUs have reported.
        DifferenceText = ShowDifference ? Format(Imu0 - Imu1, signed: true) : "—";
    }

    // 반올림한 결과가 0이면 −0.00이 아니라 0.00로 둔다.
    private string Format(double value, bool signed)
    {
        if (!double.IsFinite(value))
            return "—";

        // The invariant culture keeps '.' as the decimal point, which the zero check below depends
        // on.
        string text = value.ToString(_format, CultureInfo.InvariantCulture);
        // After skipping a leading minus, text made only of '0' and '.' is a rounded zero. For
        // example, -0.001 with format 0.00 gives -0.00, which comes back as 0.00 with no plus even
        // when signed.
        if (text.AsSpan(text[0] == '-' ? 1 : 0).IndexOfAnyExcept("0.") < 0)
            return text[0] == '-' ? text[1..] : text;

        // Signed positive values get a leading plus, e.g. 0.126 becomes +0.13; negative values
        // keep their own minus.
        return signed && text[0] != '-' ? "+" + text : text;
    }
}

/// <summary>
/// 텔레메트리 탭의 IMU0/IMU1 비교 표 — 채널 값을 행에 모으고
/// 샘플링 주파수와 손실 상태를 함께 표시한다. 연결되면 값을 비운다.
/// </summary>
public sealed partial class ImuComparisonViewModel : ObservableObject, IDisposable
{
    public MainViewModel Owner { get; }
    public IReadOnlyList<ImuComparisonRowViewModel> Rows { get; }

    private readonly ImuComparisonRowViewModel _accX = new("가속도 X", "m/s²", "0.00", showDifference: true);
    private readonly ImuComparisonRowViewModel _accY = new("가속도 Y", "m/s²", "0.00", showDifference: true);
    private readonly ImuComparisonRowViewModel _accZ = new("가속도 Z", "m/s²", "0.00", showDifference: true);
    private readonly ImuComparisonRowViewModel _gyroX = new("자이로 X", "°/s", "0.00", showDifference: true);
    private readonly ImuComparisonRowViewModel _gyroY = new("자이로 Y", "°/s", "0.00", showDifference: true);
    private readonly ImuComparisonRowViewModel _gyroZ = new("자이로 Z", "°/s", "0.00", showDifference: true);
    /// <summary>
    /// Temperature uses one decimal place and hides the IMU0 − IMU1 difference.
    /// </summary>
    private readonly ImuComparisonRowViewModel _temperature = new("온도", "°C", "0.0", showDifference: false);

    /// <summary>
    /// Separate trackers per IMU; each loss sample updates one, and its IsWarning drives the
    /// matching warning flag on refresh.
    /// </summary>
    private readonly ImuLostTracker _lostTracker = new();
    private readonly ImuLostTracker _imu1LostTracker = new();
    /// <summary>
    /// Null until the channel is first received after construction or a reset.
    /// </summary>
    private double? _sampleHz;
    private double? _lost;
    private double? _imu1SampleHz;
    private double? _imu1Lost;
    private bool _dirty;
    private bool _disposed;

    [ObservableProperty] private bool _hasData;
    [ObservableProperty] private bool _hasImu1;
    [ObservableProperty] private string _samplingText = "—";
    [ObservableProperty] private bool _isImu1LostWarning;
    [ObservableProperty] private string _imu1SamplingText = "—";
    [ObservableProperty] private bool _hasImu1Sampling;
    [ObservableProperty] private string _imu1LostText = "—";
    [ObservableProperty] private string _lostText = "—";
    [ObservableProperty] private bool _isLostWarning;

    public ImuComparisonViewModel(MainViewModel owner)
    {
        Owner = owner;
        Rows =
        [
            _accX, _accY, _accZ, _gyroX, _gyroY, _gyroZ, _temperature
        ];

        owner.TelemetryApplied += OnTelemetryApplied;
        owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    private void OnTelemetryApplied(Fenbetix.Abstractions.Telemetry.TelemetrySample sample)
    {
        double value = sample.Value;
        switch (sample.Channel)
        {
            case "imu.acc_x": _accX.Imu0 = value; break;
            case "imu.acc_y": _accY.Imu0 = value; break;
            case "imu.acc_z": _accZ.Imu0 = value; break;
            case "imu.gyro_x": _gyroX.Imu0 = value; break;
            case "imu.gyro_y": _gyroY.Imu0 = value; break;
            case "imu.gyro_z": _gyroZ.Imu0 = value; break;
            case "temp.imu": _temperature.Imu0 = value; break;
            // Only the IMU1 X-acceleration channel raises HasImu1, and it does so immediately
            // rather than on refresh.
            case "imu1.acc_x": _accX.Imu1 = value; HasImu1 = true; break;
            case "imu1.acc_y": _accY.Imu1 = value; break;
            case "imu1.acc_z": _accZ.Imu1 = value; break;
            case "imu1.gyro_x": _gyroX.Imu1 = value; break;
            case "imu1.gyro_y": _gyroY.Imu1 = value; break;
            case "imu1.gyro_z": _gyroZ.Imu1 = value; break;
            case "imu1.temp": _temperature.Imu1 = value; break;
            case "sys.imu_shz": _sampleHz = value; break;
            case "sys.imu_lost": _lost = value; _lostTracker.Update(value); break;
            case "sys.imu1_shz": _imu1SampleHz = value; break;
            case "sys.imu1_lost": _imu1Lost = value; _imu1LostTracker.Update(value); break;
            // Unrelated channels return before the dirty flag is set, so they never trigger a
            // refresh.
            default: return;
        }
        _dirty = true;
    }

    private void OnTelemetryBatchApplied()
    {
        // When the tab is not visible, ShouldUpdate records a pending update and _dirty stays set,
        // so the collected values are kept for a later RefreshNow.
        if (_dirty && Owner.TelemetryTabView.ShouldUpdate())
            RefreshNow();
    }

    /// <summary>모은 값을 행과 표집·손실 문구에 옮긴다.</summary>
    public void RefreshNow()
    {
        // Cleared before refreshing so that samples applied afterwards mark the model dirty again.
        _dirty = false;
        foreach (ImuComparisonRowViewModel row in Rows)
            row.Refresh();
        // True when any row holds at least one finite value from either IMU.
        HasData = Rows.Any(r => double.IsFinite(r.Imu0) || double.IsFinite(r.Imu1));
        SamplingText = ImuSamplingFormat.Rate(_sampleHz, null);
        LostText = ImuSamplingFormat.Lost(_lost);
        IsLostWarning = _lostTracker.IsWarning;
        // The IMU1 sampling block shows once either the IMU1 rate or the IMU1 loss figure has
        // arrived.
        HasImu1Sampling = _imu1SampleHz is not null || _imu1Lost is not null;
        Imu1SamplingText = ImuSamplingFormat.Rate(_imu1SampleHz, null);
        Imu1LostText = ImuSamplingFormat.Lost(_imu1Lost);
        IsImu1LostWarning = _imu1LostTracker.IsWarning;
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to connected clears the table; disconnecting leaves the last values on
        // screen.
        if (e.PropertyName == nameof(MainViewModel.IsConnected) && Owner.IsConnected)
            Reset();
    }

    private void Reset()
    {
        // Each row reset sets both values to NaN and refreshes its text to dashes.
        foreach (ImuComparisonRowViewModel row in Rows)
            row.Reset();
        _sampleHz = null;
        _lost = null;
        _lostTracker.Reset();
        _imu1LostTracker.Reset();
        _imu1SampleHz = null;
        _imu1Lost = null;
        // Reset writes the empty texts directly, so clearing _dirty stops the next batch from
        // redoing that work.
        _dirty = false;
        HasImu1 = false;
        HasData = false;
        SamplingText = "—";
        LostText = "—";
        IsLostWarning = false;
        Imu1SamplingText = "—";
        Imu1LostText = "—";
        IsImu1LostWarning = false;
        HasImu1Sampling = false;
    }

    public void Dispose()
    {
        // Repeated calls return here, so the handlers are not removed twice.
        if (_disposed)
            return;

        _disposed = true;
        // Removing the handlers drops the owner's references to this instance, and no further
        // samples reach it.
        Owner.TelemetryApplied -= OnTelemetryApplied;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }
}
