using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;

namespace Fenbetix.ViewModels;

/// <summary>
/// One live telemetry value in the Status pane's list. <see cref="Display"/> is the single
/// presentation string both the row text and the copy action use, so the copied value is
/// exactly what the operator sees. <see cref="IsStale"/> starts false and is driven by the
/// shell's ticker through TelemetryFreshness, so no Avalonia timer hides inside this ViewModel.
/// </summary>
public sealed partial class TelemetryRowViewModel : ObservableObject
{
    /// <summary>
    /// Value and Unit do not raise a change for Display. Update and RefreshDisplay raise it
    /// instead.
    /// </summary>
    [ObservableProperty]
    private double _value;

    [ObservableProperty]
    private string _unit = string.Empty;

    [ObservableProperty]
    private DateTimeOffset _receivedAt;

    [ObservableProperty]
    private bool _isStale;

    /// <summary>Whether this channel currently has a plotted line in the chart.</summary>
    [ObservableProperty]
    private bool _isCharted;

    /// <summary>Matches the filter box. Hidden rows keep updating so they are current the
    /// instant the filter clears.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>
    /// When null, the ToggleChart command does nothing.
    /// </summary>
    private readonly Action<TelemetryRowViewModel>? _toggleChart;

    public TelemetryRowViewModel(
        string channel,
        string displayName,
        Action<TelemetryRowViewModel>? toggleChart = null
    )
    {
        _toggleChart = toggleChart;
        Channel = channel;
        DisplayName = displayName;
    }

    /// <summary>
    /// Right-click "Chart this": hands this row to the owner's chart toggle.
    /// </summary>
    [RelayCommand]
    private void ToggleChart() => _toggleChart?.Invoke(this);

    /// <summary>Raw channel name; what the checkbox and the right-click "Chart this" item
    /// operate on.</summary>
    public string Channel { get; }

    /// <summary>Friendly label for the channel.</summary>
    public string DisplayName { get; }

    /// <summary>Formatted value + unit; both row text and copy use this, never their own formatting.</summary>
    public string Display => TelemetryValueFormat.Format(Channel, Value, Unit);

    /// <summary>Copy-value format: "CHANNEL=display".</summary>
    public string CopyText => Channel + "=" + Display;

    /// <summary>Case-insensitive filter match on display name or channel. Empty filter matches
    /// everything.</summary>
    public bool Matches(string filter) =>
        filter.Length == 0
        || DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Channel.Contains(filter, StringComparison.OrdinalIgnoreCase);

    /// <summary>Takes the newest sample, clears staleness, and notifies <see cref="Display"/>
    /// unless <paramref name="notifyDisplay"/> is false.</summary>
    public void Update(TelemetrySample sample, bool notifyDisplay = true)
    {
        Value = sample.Value;
        Unit = sample.Unit;
        // RefreshStaleness compares against this timestamp, so a row stays fresh only while
        // samples keep moving it forward.
        ReceivedAt = sample.ReceivedAt;
        // Cleared here so a row marked by MarkStale recovers on its next sample rather than
        // waiting for the next ticker pass.
        IsStale = false;
        if (notifyDisplay)
        {
            // Display is a computed property, so setting Value and Unit raises no change for it.
            // This call is what updates the row text. Callers passing false must call
            // RefreshDisplay themselves.
            OnPropertyChanged(nameof(Display));
        }
    }

    /// <summary>Force a re-render of <see cref="Display"/> even though no field just changed.</summary>
    public void RefreshDisplay() => OnPropertyChanged(nameof(Display));

    /// <summary>Shell ticker: recomputes staleness from the last arrival time.</summary>
    public void RefreshStaleness(DateTimeOffset now) =>
        IsStale = TelemetryFreshness.IsStale(ReceivedAt, now);

    /// <summary>
    /// Same check with a caller-chosen threshold, instead of the one the one-argument overload
    /// leaves to TelemetryFreshness.
    /// </summary>
    public void RefreshStaleness(DateTimeOffset now, TimeSpan staleAfter) =>
        IsStale = TelemetryFreshness.IsStale(ReceivedAt, now, staleAfter);

    /// <summary>Marks the row stale until the next sample arrives.</summary>
    public void MarkStale() => IsStale = true;
}
