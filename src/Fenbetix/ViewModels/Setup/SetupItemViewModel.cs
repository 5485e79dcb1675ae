using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels.Setup;

/// <summary>
/// One editable setup parameter: current FC value, an editable target, and a
/// Write coordinated by the owner.
/// </summary>
public sealed partial class SetupItemViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private bool _isUpdatingInternally;

    public string Name { get; }
    public string Description { get; }

    /// <summary>지상국(GCS) 자체 운용 설명 — 비공식. Cockpit help line (empty when none).</summary>
    public string Note { get; }
    public IReadOnlyList<SetupChoiceItem>? Choices { get; private set; }
    public bool HasChoices { get; }

    /// <summary>Rows that are frozen while ARMED.</summary>
    public bool BlockWhileArmed { get; }

    private bool IsBlockedByArm => BlockWhileArmed && _owner.IsArmed;

    /// <summary>
    /// True for the documented ON/OFF parameters only: they are 1/0 toggles
    /// rendered as a single switch. Strictly the managed list, never
    /// prefix/numeric heuristics. When the FC serves another value the
    /// row falls back to the numeric box with an explanatory note.
    /// </summary>
    public bool IsBoolean { get; }

    /// <summary>
    /// The switch shows only while both the FC value (or its absence) and the edit are 0 or 1.
    /// Typing 2 moves the row to the number box.
    /// </summary>
    public bool ShowSwitch =>
        IsBoolean
        && (Value is not { } onOff || BooleanParameters.IsOnOffValue(onOff))
        && (EditText.Length == 0
            || (TryParseEdit(out var edit) && BooleanParameters.IsOnOffValue(edit)));

    public bool ShowNumberEditor => !HasChoices && !ShowSwitch;

    /// <summary>Single switch state: exactly 1 = ON (keeps numeric EditText intact).</summary>
    public bool IsOn
    {
        // Reads at float precision, and any value other than 1 reads as off. The setter writes
        // only on a real change, so a rebind leaves "1.0" untouched.
        get => TryParseEdit(out var v) && (float)v == 1;
        set
        {
            if (value != IsOn)
            {
                EditText = value ? "1" : "0";
            }
        }
    }

    /// <summary>Turn the switch off/on (Write stays explicit).</summary>
    public bool CanToggle => Value is not null && !IsBlockedByArm;

    /// <summary>IsBoolean FC value that is not exactly {0,1} (renders as a
    /// number box); null/0/1 toggle normally.</summary>
    public bool HasUnexpectedBooleanValue => IsBoolean
        && Value is { } v
        && !BooleanParameters.IsOnOffValue(v);

    /// <summary>Tooltip explaining the number-box fallback for an odd boolean.</summary>
    public string? NumberEditorTip => HasUnexpectedBooleanValue
        ? $"{Name}은 켬(1)/끔(0) 파라미터인데 FC 값이 {ValueText}입니다. 뜻밖의 값이라 스위치 대신 숫자로 보입니다."
        : null;

    /// <summary>Inspect/automation name for the parameter's single on/off switch.</summary>
    public string SwitchAutomationName => $"{Name} 켬/끔";

    public string ValueText => Value is { } v ? Format(v) : "-";

    public string DefaultText => DefaultValue is { } d ? Format(d) : "모름";

    /// <summary>∙ = edited but not yet applied (Write commits it).</summary>
    public bool IsModified => TryParseEdit(out var target) && (Value is not { } v || !AreEqual(target, v));

    public SetupItemViewModel(
        MainViewModel owner,
        string name,
        string description,
        string? note = null,
        IReadOnlyList<SetupChoiceItem>? choices = null,
        bool blockWhileArmed = false)
    {
        _owner = owner;
        BlockWhileArmed = blockWhileArmed;
        Name = name;
        Description = description;
        Note = note ?? string.Empty;
        Choices = choices;
        HasChoices = choices != null && choices.Count > 0;
        // Choices take precedence, so a parameter with choices never renders as a switch.
        IsBoolean = !HasChoices && BooleanParameters.IsBoolean(name);
        ReloadFromOwner();
    }

    public static SetupItemViewModel BlockedWhileArmed(
        MainViewModel owner,
        string name,
        string description,
        string? note = null,
        IReadOnlyList<SetupChoiceItem>? choices = null)
        => new(owner, name, description, note, choices, blockWhileArmed: true);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValueText))]
    [NotifyPropertyChangedFor(nameof(IsModified))]
    [NotifyPropertyChangedFor(nameof(ShowSwitch))]
    [NotifyPropertyChangedFor(nameof(ShowNumberEditor))]
    [NotifyPropertyChangedFor(nameof(CanToggle))]
    [NotifyPropertyChangedFor(nameof(HasUnexpectedBooleanValue))]
    [NotifyPropertyChangedFor(nameof(NumberEditorTip))]
    private double? _value;

    /// <summary>The target the adjustment field shows/applies (defaults to the current).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModified))]
    [NotifyPropertyChangedFor(nameof(ShowSwitch))]
    [NotifyPropertyChangedFor(nameof(ShowNumberEditor))]
    [NotifyPropertyChangedFor(nameof(IsOn))]
    private string _editText = string.Empty;

    [ObservableProperty] private SetupChoiceItem? _selectedChoice;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(DefaultText))] private double? _defaultValue;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _hasError;

    /// <summary>True when the FC clamped the target to its own limit on the last write.</summary>
    [ObservableProperty] private bool _wasAdjustedByFc;

    partial void OnEditTextChanged(string value)
    {
        if (_isUpdatingInternally) return;
        // Selects the matching choice or appends a fallback. The flag keeps that selection from
        // rewriting the operator's text, so "1500.0" stays as typed.
        if (HasChoices && Choices != null && TryParseEdit(out var edit))
        {
            _isUpdatingInternally = true;
            try { SyncSelectedChoiceWithPwm(edit); }
            finally { _isUpdatingInternally = false; }
        }
        OnPropertyChanged(nameof(IsModified));
    }

    partial void OnSelectedChoiceChanged(SetupChoiceItem? value)
    {
        // A null selection is ignored, so clearing the dropdown keeps the edit.
        if (_isUpdatingInternally || value == null) return;
        _isUpdatingInternally = true;
        try
        {
            EditText = Format(value.Value);
        }
        finally
        {
            _isUpdatingInternally = false;
        }
        OnPropertyChanged(nameof(IsModified));
    }

    partial void OnIsBusyChanged(bool value) => WriteCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Updates the displayed values from the owner's current parameter rows.
    /// </summary>
    /// <param name="preserveEdits">Keep the operator's un-applied target across a
    /// reload: a silent refresh passes true so a periodic params-load
    /// doesn't yank an unsaved choice back.</param>
    /// <returns>True when an edit was pending and the FC value drifted away
    /// from it underneath the operator — the edit is gone, so the caller must
    /// surface that.</returns>
    public bool ReloadFromOwner(bool preserveEdits = false)
    {
        var pending = Value;
        var pendingEdit = EditText;
        // Only an edit that differs from the formatted FC value counts as pending. Without a prior
        // value there is nothing to preserve.
        var editWasUncommitted = preserveEdits
                                && pending is { } pv
                                && !string.Equals(pendingEdit, Format(pv), StringComparison.Ordinal);
        var clobbered = false;

        // The flag stops the change handlers from writing EditText and SelectedChoice into each
        // other while both are reassigned.
        _isUpdatingInternally = true;
        try
        {
            var row = _owner.FindParameter(Name);
            if (row != null)
            {
                Value = row.Value;
                DefaultValue = row.Descriptor.Default;
                EditText = Format(row.Value);
                WasAdjustedByFc = row.WasAdjustedByFc;
                if (HasChoices && Choices != null)
                {
                    SyncSelectedChoiceWithPwm(row.Value);
                }
            }
            else
            {
                // A parameter the owner lacks clears every field, including the selection.
                Value = null;
                DefaultValue = null;
                EditText = string.Empty;
                SelectedChoice = null;
                WasAdjustedByFc = false;
            }

            if (editWasUncommitted)
            {
                // If the FC value is unchanged, the pending edit is restored. If the FC now holds
                // text equal to the edit, nothing was lost and no report is made.
                if (Value is { } current && AreEqual(pending!.Value, current))
                {
                    EditText = pendingEdit;
                    if (HasChoices && Choices != null && TryParseEdit(out var edit))
                    {
                        SyncSelectedChoiceWithPwm(edit);
                    }
                }
                else if (!string.Equals(EditText, pendingEdit, StringComparison.Ordinal))
                {
                    clobbered = true;
                    StatusMessage = "FC 값이 바뀌어 편집 중이던 값을 버렸습니다.";
                }
            }

            OnPropertyChanged(nameof(IsModified));
            OnPropertyChanged(nameof(ValueText));
            OnPropertyChanged(nameof(DefaultText));
        }
        finally
        {
            _isUpdatingInternally = false;
        }

        return clobbered;
    }

    private bool CanWrite() => !IsBusy && _owner.IsConnected && !_owner.IsBusy && !IsBlockedByArm;

    /// <summary>
    /// Nothing here observes the owner's connection, busy or arm flags, so the owner must call this
    /// when they change.
    /// </summary>
    public void RefreshWriteState()
    {
        WriteCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanToggle));
    }

    /// <summary>Parse the target, then write it to the FC through the owner.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    public async Task WriteAsync()
    {
        if (!TryParseEdit(out var target))
        {
            StatusMessage = "올바른 숫자를 입력하세요.";
            HasError = true;
            return;
        }

        // Armed state is checked again when the command runs, using IsArmedNow rather than the
        // IsArmed that gates CanWrite.
        if (BlockWhileArmed && _owner.IsArmedNow)
        {
            StatusMessage = "시동 중에는 바꿀 수 없습니다.";
            HasError = true;
            return;
        }

        IsBusy = true;
        StatusMessage = null;
        HasError = false;
        try
        {
            var error = await _owner.WriteParameterValueAsync(Name, target);
            if (error != null) { StatusMessage = error; HasError = true; }
            else
            {
                StatusMessage = _owner.IsFlashSaveNeeded ? "반영됨 (플래시 저장해야 재부팅 후 유지)" : "반영됨 (FC가 기록)";
                HasError = false;
                // Reloads without preserving edits, so the field shows what the FC now reports,
                // including a clamped value.
                ReloadFromOwner();
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    public void ResetToDefault()
    {
        if (DefaultValue is { } d)
        {
            EditText = Format(d);
            if (HasChoices && Choices != null)
            {
                SyncSelectedChoiceWithPwm(d);
            }
        }
    }

    public void ReplaceChoices(IReadOnlyList<SetupChoiceItem> choices)
    {
        Choices = choices;
        OnPropertyChanged(nameof(Choices));
        
        // Re-selects against the new list, since the old selection may not be in it.
        if (Value is { } val)
        {
            SyncSelectedChoiceWithPwm(val);
        }
    }

    /// <summary>Keeps the dropdown selection synchronized with the value.</summary>
    private void SyncSelectedChoiceWithPwm(double val)
    {
        if (Choices == null) return;
        
        foreach (var c in Choices)
        {
            if (AreEqual(c.Value, val))
            {
                SelectedChoice = c;
                return;
            }
        }

        // Fallback for values that match no choice. Exact match above is
        // authoritative — a nearby value is never mapped to a label.
        var fallback = new SetupChoiceItem(val, $"값 {val}", $"{val}: 미확인 값 ({val})");
        // Appends to a copy rather than to the caller's list. A value such as 1234 that matches no
        // choice gets the label "값 1234".
        var newChoices = new List<SetupChoiceItem>(Choices) { fallback };
        Choices = newChoices;
        SelectedChoice = fallback;
        OnPropertyChanged(nameof(Choices));
    }

    /// <summary>The exact numeric target parsed from the edit field.</summary>
    public bool TryParseEdit(out double result)
    {
        // Invariant culture with Float style rejects empty text and a comma such as "1,5". Such
        // text counts as no target.
        return double.TryParse(EditText, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Uses at most six decimals, no trailing zeros and the invariant culture: 1500 gives "1500"
    /// and 0.1234567 gives "0.123457".
    /// </summary>
    private static string Format(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Compares at single precision, so a double that went through a float still matches. For
    /// example, (float)0.1 equals (float)(double)0.1f, and the row is not marked modified.
    /// </summary>
    private static bool AreEqual(double a, double b) => (float)a == (float)b;
}
