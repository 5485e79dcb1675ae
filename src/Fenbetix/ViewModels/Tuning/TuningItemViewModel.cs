/*
 * Backs one editable parameter field on a tuning card: it mirrors the FC value and metadata
 * default from the owner's parameter table, holds the user's typed text, and writes it through the
 * owner. ReloadFromOwner runs from the constructor and after each write, refreshing the shown FC
 * and default text and resetting the edit text. User typing reports to the onEdit callback, while
 * SetEditTextInternally changes the text without it. Edit and FC values are compared at float
 * precision, the same precision Format displays.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.Tuning;

namespace Fenbetix.ViewModels.Tuning;

/// <summary>
/// 튜닝 카드의 편집 칸 하나. FC 값은 Owner의 파라미터 표에서 읽고, 쓰기는 Owner를 거친다.
/// </summary>
public sealed partial class TuningItemViewModel : ObservableObject
{
    private readonly MainViewModel _owner;
    private readonly Action<TuningItemViewModel> _onEdit;
    private readonly Action _onWritten;
    /// <summary>
    /// Set only while SetEditTextInternally runs, so OnEditTextChanged can tell programmatic
    /// changes from user typing.
    /// </summary>
    private bool _settingInternally;

    /// <summary>마지막으로 읽은 FC 값. 파라미터가 없으면 null이다.</summary>
    private double? _fcValue;

    /// <summary>메타데이터의 기본값. 모르면 null이다.</summary>
    private double? _defaultValue;

    public TuningItemViewModel(MainViewModel owner, string name, string description,
        Action<TuningItemViewModel> onEdit, Action onWritten)
    {
        _owner = owner;
        Name = name;
        Description = description;
        _onEdit = onEdit;
        _onWritten = onWritten;
        ReloadFromOwner();
    }

    public string Name { get; }
    public string Description { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModified))]
    [NotifyPropertyChangedFor(nameof(IsOutOfRange))]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private string _editText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool _isWriting;

    [ObservableProperty]
    private string? _statusText;

    /// <summary>FC 값의 표시 글자. 파라미터가 없으면 "—"다.</summary>
    public string FcValueText => _fcValue is { } value ? Format(value) : "—";

    /// <summary>기본값의 표시 글자. 모르면 "—"다.</summary>
    public string DefaultText => _defaultValue is { } value ? Format(value) : "—";

    /// <summary>편집 값이 기본값의 0.25배 미만이거나 4배를 넘는지.</summary>
    public bool IsOutOfRange => TryParseEdit(out var value) && TuningParameterRules.HasLargeDeviation(value, _defaultValue);

    public string OutOfRangeText => TuningParameterRules.LargeDeviationWarningMessage;

    /// <summary>편집 칸이 FC 값과 다른지.</summary>
    public bool IsModified => _fcValue is { } fc && TryParseEdit(out var value) && (float)value != (float)fc;

    /// <summary>
    /// Parses with the invariant culture and no thousands separators, so "0.5" is accepted and
    /// "0,5" fails whatever the UI locale.
    /// </summary>
    public bool TryParseEdit(out double value) =>
        double.TryParse(EditText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// FC 값으로 칸을 다시 채운다. <paramref name="preserveEdits"/>이면 고친 칸은 그대로 두되, 그사이 FC 값이 다른 값으로
    /// 바뀌었으면 편집을 버리고 true를 돌려준다.
    /// </summary>
    public bool ReloadFromOwner(bool preserveEdits = false)
    {
        // Captured before the table lookup so the preserve-edits path can compare the old FC value
        // and the old modified state.
        double? previous = _fcValue;
        bool wasModified = IsModified;
        var row = _owner.FindParameter(Name);
        _fcValue = row?.Value;
        _defaultValue = row?.Descriptor.Default;
        OnPropertyChanged(nameof(FcValueText));
        OnPropertyChanged(nameof(DefaultText));
        ResetToDefaultCommand.NotifyCanExecuteChanged();

        bool discarded = false;
        if (preserveEdits && wasModified)
        {
            // The FC value did not change under the edit, so the user's text stays and nothing is
            // reported as discarded.
            if (previous == _fcValue)
            {
                OnPropertyChanged(nameof(IsModified));
                RefreshWriteState();
                return false;
            }
            // Reports a discard only if the edit differs from the new FC value; e.g. edit 0.15
            // while the FC moves from 0.1 to 0.15 resets the field without loss and returns false.
            discarded = !(TryParseEdit(out var edit) && _fcValue is { } fc && (float)edit == (float)fc);
        }
        // A missing parameter leaves the field empty, which fails parsing, so IsModified and
        // IsOutOfRange are false and writing stays disabled.
        SetEditTextInternally(_fcValue is { } value ? Format(value) : string.Empty);
        OnPropertyChanged(nameof(IsModified));
        RefreshWriteState();
        return discarded;
    }

    /// <summary>연동 같은 안쪽 변경 — 편집 알림을 다시 부르지 않는다.</summary>
    public void SetEditTextInternally(string text)
    {
        _settingInternally = true;
        try
        {
            EditText = text;
        }
        finally
        {
            _settingInternally = false;
        }
    }

    public void RefreshWriteState() => WriteCommand.NotifyCanExecuteChanged();

    partial void OnEditTextChanged(string value)
    {
        if (!_settingInternally)
        {
            _onEdit(this);
        }
    }

    /// <summary>편집 칸을 기본값으로 되돌린다 — 쓰기는 따로 한다.</summary>
    [RelayCommand(CanExecute = nameof(HasDefault))]
    private void ResetToDefault() => EditText = Format(_defaultValue!.Value);

    /// <summary>
    /// Guards ResetToDefault, which dereferences the default unconditionally; ReloadFromOwner
    /// re-raises its CanExecute whenever the default may have changed.
    /// </summary>
    private bool HasDefault() => _defaultValue is not null;

    /// <summary>
    /// Writing needs a modified, parseable value, a connection, an idle owner and a disarmed
    /// vehicle; IsWriting blocks a second write while one runs.
    /// </summary>
    private bool CanWrite() => !IsWriting && IsModified && _owner.IsConnected && !_owner.IsBusy && !_owner.IsArmed;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task WriteAsync()
    {
        if (!TryParseEdit(out var value))
        {
            StatusText = "올바른 숫자를 입력하세요.";
            return;
        }
        IsWriting = true;
        try
        {
            // A null result counts as success and triggers onWritten; a non-null string stays
            // visible as the status while the reload replaces the edit text.
            StatusText = await _owner.WriteParameterValueAsync(Name, value);
            ReloadFromOwner();
            if (StatusText is null)
            {
                _onWritten();
            }
        }
        finally
        {
            IsWriting = false;
        }
    }

    /// <summary>
    /// Rounds through float, so a double such as 0.1000000015 displays as "0.1", matching the float
    /// comparison in IsModified.
    /// </summary>
    private static string Format(double value) => ((float)value).ToString(CultureInfo.InvariantCulture);
}
