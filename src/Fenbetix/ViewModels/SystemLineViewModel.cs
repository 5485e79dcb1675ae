using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>One hub status line — a row carrying an optional status dot and a single value cell.</summary>
public sealed partial class SystemLineViewModel : ObservableObject
{
    /// <summary>The hub's per-IMU (Board) "Use" toggle cell on this line — this board's <c>*Use</c>
    /// parameter (<see cref="ImuUseToggleViewModel"/>); <see cref="ImuUseToggleViewModel.None"/> off the
    /// IMU card rows, so each card's cell column stays aligned with its title row.</summary>
    public ImuUseToggleViewModel Use { get; internal set; } = ImuUseToggleViewModel.None;

    /// <summary>
    /// Tip is fixed at construction; Use is assigned later through its internal setter and stays
    /// ImuUseToggleViewModel.None until then.
    /// </summary>
    public SystemLineViewModel(string key, string? tip = null)
    {
        Key = key;
        Tip = tip;
    }

    /// <summary>The line's label key.</summary>
    public string Key { get; }

    /// <summary>Which status dot colour shows (ok / warn / off), derived from <see cref="State"/>.</summary>
    public bool IsDotOk => State == FcSensorState.Healthy;
    /// <summary>
    /// A State outside these three checks lights none of the dot colours.
    /// </summary>
    public bool IsDotWarn => State == FcSensorState.Unhealthy;
    public bool IsDotOff => State is FcSensorState.Disabled or FcSensorState.Absent;

    /// <summary>Optional hover tip.</summary>
    public string? Tip { get; }

    /// <summary>Single value cell; the em-dash means unknown.</summary>
    [ObservableProperty] private string _valueText = "—";
    /// <summary>Amber when the value is worth a glance.</summary>
    [ObservableProperty] private bool _isWarning;
    /// <summary>Red danger fill when the value is wrong enough the operator should not leave it.</summary>
    [ObservableProperty] private bool _isDanger;
    /// <summary>Show the status dot.</summary>
    [ObservableProperty] private bool _hasDot;
    /// <summary>The status the dot and <see cref="StateLabel"/> render from.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDotOk), nameof(IsDotWarn), nameof(IsDotOff), nameof(StateLabel))]
    private FcSensorState _state;
    /// <summary>Condition word overriding the bare status word in <see cref="StateLabel"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateLabel))]
    private string? _detail;
    /// <summary>Whether the data-carrying cells show.</summary>
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>The condition word — <see cref="Detail"/> overrides the bare status word.</summary>
    public string StateLabel => Detail ?? SystemCardFormat.StateLabel(State);

    /// <summary>
    /// Every display field is written on each call, so omitting detail or danger clears them (null
    /// / false) instead of keeping the previous line's value.
    /// </summary>
    internal void Apply(string value, FcSensorState state, bool hasDot, bool warning,
        string? detail = null, bool danger = false)
    {
        ValueText = value;
        State = state;
        // State and Detail both raise StateLabel, so the label settles on the Detail-over-status
        // rule once both are set.
        Detail = detail;
        HasDot = hasDot;
        IsWarning = warning;
        IsDanger = danger;
    }
}
