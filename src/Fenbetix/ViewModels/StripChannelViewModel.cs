/*
 * Holds one summary-strip channel cell and turns a pulse width in microseconds into an integer
 * text. A missing value shows as a dash. Text and IsNoSignal are set only when their values
 * actually change.
 */
using System.Globalization;

namespace Fenbetix.ViewModels;

/// <summary>
/// 요약줄의 채널 한 칸. Text는 정수 PWM 문자열이라 문자열 변환을 싸게 하려고
/// 새 값을 이전 값과 맞춰 본 뒤 달라졌을 때만 건다.
/// </summary>
public sealed partial class StripChannelViewModel : ObservableObject
{
    public StripChannelViewModel(string label, string channel, string accessibleName, bool showsLabel)
    {
        Label = label;
        ShowsLabel = showsLabel;

        Channel = channel;
        AccessibleName = accessibleName;
        _text = "—";
        _isShown = true;
    }

    public string Label { get; }
    public bool ShowsLabel { get; }
    public string Channel { get; }
    public string AccessibleName { get; }

    internal void Set(double? microseconds, bool noSignal)
    {
        // Finite values are clamped to ±99999 and rounded away from zero, so 1499.5 becomes 1500
        // and 1500.4 also gives 1500, leaving Text untouched. Null, NaN and infinities map to
        // int.MinValue, which stands for no value.
        int key = microseconds is { } v && double.IsFinite(v) ? (int)Math.Round(Math.Clamp(v, -99999d, 99999d), MidpointRounding.AwayFromZero) : int.MinValue;
        if (key != _key)
        {
            _key = key;
            Text = key == int.MinValue ? "—" : key.ToString(CultureInfo.InvariantCulture);
        }

        // A cell with no value is never marked as having no signal; only a shown number can be
        // stale.
        bool stale = key != int.MinValue && noSignal;
        if (IsNoSignal != stale)
            IsNoSignal = stale;
    }

    /// <summary>
    /// Starts at the no-value key to match the initial dash, so a first Set with null changes
    /// nothing.
    /// </summary>
    private int _key = int.MinValue;
    [ObservableProperty] private string _text;
    [ObservableProperty] private bool _isNoSignal;
    [ObservableProperty] private bool _isShown;
}
