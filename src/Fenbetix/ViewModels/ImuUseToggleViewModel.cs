using CommunityToolkit.Mvvm.ComponentModel;

namespace Fenbetix.ViewModels;

/// <summary>Per-IMU (Board) "Use" toggle on a hub line — it toggles <b>that board's</b>
/// <c>*Use</c> parameter (<see cref="ParameterName"/>). A user change of <see cref="IsChecked"/>
/// reports to the owner's callback; a hydrate via <see cref="SetCheckedSilently"/> does not.
/// Visibility, enabled state, the writing flag and the tip are set by the owner.</summary>
public sealed partial class ImuUseToggleViewModel : ObservableObject
{
    private readonly Action<ImuUseToggleViewModel, bool> _onUserToggled;
    /// <summary>
    /// True only while SetCheckedSilently runs.
    /// </summary>
    private bool _silent;

    /// <summary>The inert "no toggle" cell for the non-IMU card rows — not visible, so the
    /// per-board cell column stays aligned without hydrating or writing anything. One shared
    /// instance with no callback, so toggling it writes nothing.</summary>
    internal static ImuUseToggleViewModel None { get; } = new(string.Empty, string.Empty, null!);

    internal ImuUseToggleViewModel(string parameterName, string automationName, Action<ImuUseToggleViewModel, bool> onUserToggled)
    {
        ParameterName = parameterName;
        AutomationName = automationName;
        _onUserToggled = onUserToggled;
    }

    /// <summary>The board's <c>*Use</c> parameter this toggle writes.</summary>
    public string ParameterName { get; }

    /// <summary>Accessible name of the toggle.</summary>
    public string AutomationName { get; }

    /// <summary>Set checked without triggering a parameter write (id-list hydrate).</summary>
    internal void SetCheckedSilently(bool value)
    {
        _silent = true;
        // The finally clears the flag even if a change handler throws; a flag left set would
        // swallow every later user toggle. Assigning the current value raises no change, so
        // nothing fires in either case.
        try { IsChecked = value; } finally { _silent = false; }
    }

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _isWriting;
    [ObservableProperty] private string _tip = string.Empty;

    partial void OnIsCheckedChanged(bool value)
    {
        // The callback is null for the shared None cell, so the invoke must be conditional.
        if (!_silent)
            _onUserToggled?.Invoke(this, value);
    }
}
