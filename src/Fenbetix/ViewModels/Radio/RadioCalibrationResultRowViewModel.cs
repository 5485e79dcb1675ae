/*
 * Turns one channel's radio calibration result into a read-only display row. It pairs the observed
 * min, trim and max pulse widths with the optional fcMin, fcTrim and fcMax values. All texts are
 * built once in the constructor; only the status text and color are computed on read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Calibration;

namespace Fenbetix.ViewModels.Radio;

public sealed class RadioCalibrationResultRowViewModel
{
    public RadioCalibrationResultRowViewModel(
        RadioChannelResult result,
        string channelName,
        double? fcMin,
        double? fcTrim,
        double? fcMax)
    {
        Channel = result.Channel;
        Name = channelName;
        ObservedMin = result.Min;
        ObservedTrim = result.Trim;
        ObservedMax = result.Max;
        Problem = result.Problem;
        IsValid = result.IsValid;
        // A reading of zero or less counts as not captured and shows a dash, e.g. Min 0 gives "-"
        // and Min 1000 gives "1000 µs".
        ObservedMinText = result.Min > 0 ? $"{result.Min} µs" : "-";
        ObservedTrimText = result.Trim > 0 ? $"{result.Trim} µs" : "-";
        ObservedMaxText = result.Max > 0 ? $"{result.Max} µs" : "-";
        // A null value shows a fixed placeholder text; otherwise the value is rounded to a whole
        // number, e.g. 1499.6 gives "1500 µs".
        FcMinText = fcMin.HasValue ? $"{fcMin.Value:0} µs" : "미로드";
        FcTrimText = fcTrim.HasValue ? $"{fcTrim.Value:0} µs" : "미로드";
        FcMaxText = fcMax.HasValue ? $"{fcMax.Value:0} µs" : "미로드";
    }

    public int Channel { get; }

    public string Name { get; }

    public int ObservedMin { get; }

    public int ObservedTrim { get; }

    public int ObservedMax { get; }

    public string ObservedMinText { get; }

    public string ObservedTrimText { get; }

    public string ObservedMaxText { get; }

    public string FcMinText { get; }

    public string FcTrimText { get; }

    public string FcMaxText { get; }

    public string? Problem { get; }

    public bool IsValid { get; }

    /// <summary>
    /// Invalid rows show Problem, or a fixed fallback text when Problem is null.
    /// </summary>
    public string StatusText => IsValid ? "정상" : Problem ?? "오류";

    public string StatusColorText => IsValid ? "#4ADE80" : "#F87171";
}
