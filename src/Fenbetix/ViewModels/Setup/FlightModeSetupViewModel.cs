/*
 * Builds the flight-mode setup page: a mode-switch channel item plus six slot rows, each wrapping
 * a FLTMODE parameter item that is blocked while armed and whose combo options come from the
 * current firmware protocol revision. On each telemetry batch, unless the setup tab says not to
 * update, the PWM read from the configured mode channel picks the highlighted slot and the summary
 * text. A revision change or a reload rebuilds every slot's options and then re-raises each row's
 * mode name. Dispose detaches both owner handlers, and later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

/// <summary>One flight-mode slot row editor.</summary>
/// <remarks>
/// <see cref="IsActiveSlot"/>/<see cref="PwmRangeText"/> are pure UI
/// presentation state (which slot the current RC PWM falls into, and the
/// static edge text) maintained by
/// <see cref="FlightModeSetupViewModel"/>, not something this row computes
/// itself; <see cref="SetupItemViewModel"/> stays free of any
/// RC-channel/telemetry dependency.
/// </remarks>
public sealed partial class FlightModeSlotItemViewModel : ObservableObject
{
    /// <summary>
    /// Evaluated on every CurrentModeName read, so the mode name follows revision changes without
    /// rebuilding the row.
    /// </summary>
    private readonly Func<int?> _revision;

    public FlightModeSlotItemViewModel(
        int slotNumber,
        string pwmRangeText,
        SetupItemViewModel setupItem,
        Func<int?> revision)
    {
        SlotNumber = slotNumber;
        PwmRangeText = pwmRangeText;
        SetupItem = setupItem;
        _revision = revision;
    }

    public int SlotNumber { get; }
    public string PwmRangeText { get; }
    public SetupItemViewModel SetupItem { get; }
    /// <summary>
    /// Shows "모름" while the parameter has no value; the cast truncates, so 5.0 looks up mode 5.
    /// </summary>
    public string CurrentModeName =>
        SetupItem.Value is { } value
            ? FlightModeChoices.GetModeName((int)value, _revision())
            : "모름";

    /// <summary>
    /// Written only by the page's telemetry pass, true for the row whose number equals the computed
    /// slot.
    /// </summary>
    [ObservableProperty]
    private bool _isActiveSlot;

    /// <summary>
    /// CurrentModeName is computed and raises nothing itself, so callers invoke this after
    /// replacing choices or reloading the value.
    /// </summary>
    public void NotifyModeChanged() => OnPropertyChanged(nameof(CurrentModeName));
}

/// <summary>Viewmodel backing the flight-mode setup page.</summary>
/// <remarks>
/// <para>
/// Each slot's mode option list is rebuilt for the current firmware
/// protocol revision when it changes and on every reload; a cached value
/// the revision doesn't list is kept as its own entry.
/// </para>
/// <para>
/// <see cref="ArmedWriteNotice"/> is the page's armed banner; every
/// parameter row here is blocked from writing while armed.
/// </para>
/// <see cref="ActiveSlotNumber"/>/<see cref="CurrentPwm"/> are tracked for
/// display only; nothing here gates or recommends a write.
/// </remarks>
public sealed partial class FlightModeSetupViewModel : ObservableObject, System.IDisposable
{
    /// <summary>
    /// Makes Dispose idempotent, so the handlers are removed only once.
    /// </summary>
    private bool _isDisposed;

    [ObservableProperty]
    private int? _activeSlotNumber;

    [ObservableProperty]
    private double? _currentPwm;

    [ObservableProperty]
    private string _activeModeSummary = "수신 대기 중";

    public FlightModeSetupViewModel(MainViewModel owner)
    {
        Owner = owner;
        FltmodeChItem = SetupItemViewModel.BlockedWhileArmed(owner, "FLTMODE_CH", "모드 스위치 RC 채널 번호", "모드 전환에 쓸 송신기 RC 채널 번호 (기본 6)");

        List<FlightModeSlotItemViewModel> slots = new(6);
        // Index i is the edge text for slot i + 1; these strings are labels only, and the slot
        // itself comes from FlightModeSlots.CalculateSlot.
        string[] pwmRanges =
        {
            "1230 µs 이하",
            "1231 ~ 1360 µs",
            "1361 ~ 1490 µs",
            "1491 ~ 1620 µs",
            "1621 ~ 1749 µs",
            "1750 µs 이상",
        };
        string[] paramNames =
        {
            "FLTMODE1", "FLTMODE2", "FLTMODE3", "FLTMODE4", "FLTMODE5", "FLTMODE6",
        };

        for (int i = 0; i < 6; i++)
        {
            int slotNumber = i + 1;
            SetupItemViewModel setupItem = SetupItemViewModel.BlockedWhileArmed(
                owner,
                paramNames[i],
                $"슬롯 {slotNumber} 비행 모드",
                $"스위치 위치 {slotNumber}에 할당할 비행 모드",
                CreateChoicesForSlot(owner, paramNames[i]));
            // A delegate rather than the current revision value, so every row reads the owner's
            // revision live.
            slots.Add(new FlightModeSlotItemViewModel(
                slotNumber,
                pwmRanges[i],
                setupItem,
                () => Owner.FirmwareProtocolRevision));
        }

        Slots = slots;

        Owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    public MainViewModel Owner { get; }
    public SetupItemViewModel FltmodeChItem { get; }
    public IReadOnlyList<FlightModeSlotItemViewModel> Slots { get; }

    /// <summary>
    /// Lists every mode the revision offers, plus one extra entry when the cached parameter holds a
    /// mode the revision doesn't know, so the combo can still show the stored value; without a
    /// cached parameter, only the listed modes appear.
    /// </summary>
    private static IReadOnlyList<SetupChoiceItem> CreateChoicesForSlot(MainViewModel owner, string paramName)
    {
        int? revision = owner.FirmwareProtocolRevision;
        List<SetupChoiceItem> items = FlightModeChoices.Options(revision)
            .Select(o => new SetupChoiceItem(o.ModeNumber, o.Name, o.DisplayText))
            .ToList();

        if (owner.FindParameter(paramName) is { } cachedParam)
        {
            int rawValue = (int)cachedParam.Value;
            if (!FlightModeChoices.IsKnownMode(rawValue, revision))
            {
                // The entry keeps the untruncated double, so it matches the parameter value
                // exactly even though the known-mode check used the int.
                double value = cachedParam.Value;
                FlightModeOption unknown = FlightModeChoices.ResolveOption(rawValue, revision);
                items.Add(new SetupChoiceItem(value, unknown.Name, unknown.DisplayText));
            }
        }

        return items;
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.FirmwareProtocolRevision))
        {
            RebuildChoices();
        }
    }

    private void RebuildChoices()
    {
        for (int i = 0; i < Slots.Count; i++)
        {
            Slots[i].SetupItem.ReplaceChoices(CreateChoicesForSlot(Owner, Slots[i].SetupItem.Name));
            Slots[i].NotifyModeChanged();
        }
    }

    private void OnTelemetryBatchApplied()
    {
        // The update runs when no Setup exists, because the null result falls back to true.
        if (!(Owner.Setup?.TabView.ShouldUpdate() ?? true))
        {
            return;
        }

        ApplyTelemetry();
    }

    internal void ApplyTelemetry()
    {
        int channel = FlightModeSlots.ModeChannel(FltmodeChItem.Value);
        // Channel 6, for example, reads the "rc.ch6" telemetry key; when that key is missing, the
        // slot, PWM and summary keep their previous values.
        string telemetryName = $"rc.ch{channel}";
        if (Owner.TryGetTelemetry(telemetryName, out double pwm))
        {
            CurrentPwm = pwm;
            int slotNumber = FlightModeSlots.CalculateSlot(pwm);
            ActiveSlotNumber = slotNumber;
            foreach (FlightModeSlotItemViewModel slot in Slots)
            {
                slot.IsActiveSlot = slot.SlotNumber == slotNumber;
            }

            // Slots are stored in order, so slot n sits at index n - 1.
            FlightModeSlotItemViewModel active = Slots[slotNumber - 1];
            // The PWM prints with no decimals, so 1512.6 shows as "1513 µs".
            ActiveModeSummary = $"슬롯 {slotNumber} ({active.CurrentModeName}) · {pwm:0} µs (CH{channel})";
        }
    }

    public string? ArmedWriteNotice =>
        Owner.IsArmed ? "시동 중에는 바꿀 수 없습니다. 시동을 끈 뒤 쓰세요." : null;
    public bool HasArmedWriteNotice => Owner.IsArmed;

    public void RefreshWriteState()
    {
        OnPropertyChanged(nameof(ArmedWriteNotice));
        OnPropertyChanged(nameof(HasArmedWriteNotice));
        FltmodeChItem.RefreshWriteState();
        for (int i = 0; i < Slots.Count; i++)
        {
            Slots[i].SetupItem.RefreshWriteState();
        }
    }

    public void ReloadFromOwner(bool preserveEdits = false)
    {
        FltmodeChItem.ReloadFromOwner(preserveEdits);
        for (int i = 0; i < Slots.Count; i++)
        {
            // The options are rebuilt before the reload so that a freshly cached mode unknown to
            // this revision already has an entry to select.
            Slots[i].SetupItem.ReplaceChoices(CreateChoicesForSlot(Owner, Slots[i].SetupItem.Name));
            Slots[i].SetupItem.ReloadFromOwner(preserveEdits);
            Slots[i].NotifyModeChanged();
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }
}
