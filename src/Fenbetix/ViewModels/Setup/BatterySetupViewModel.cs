/*
 * Backs the battery setup page: it builds a fixed list of battery parameter items, mirrors live
 * battery telemetry from the owning MainViewModel, and works out bench calibrations for the
 * voltage multiplier and shunt value from a reading the user types in. The constructor subscribes
 * to the owner's PropertyChanged and TelemetryBatchApplied events, and Dispose removes both, so
 * each instance must be disposed when the page is dropped. Telemetry batches, reloads and
 * write-state refreshes all end in NotifyCalibration. That call re-raises the calibration
 * properties and command states, which are computed on every read and have no backing fields.
 * Applying a calibration goes through the matching item's own WriteCommand.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Setup;

public sealed partial class BatterySetupViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Makes Dispose idempotent, so the event handlers are removed only once.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Kept as fields, as well as in Items, so OnRevisionChanged can swap their choice lists when
    /// the firmware revision changes.
    /// </summary>
    private readonly SetupItemViewModel _lowActItem;
    private readonly SetupItemViewModel _crtActItem;

    [ObservableProperty]
    private double? _voltage;

    [ObservableProperty]
    private double? _current;

    [ObservableProperty]
    private double? _remaining;

    [ObservableProperty]
    private double? _cellVoltage;

    /// <summary>
    /// Set in the constructor by UpdateVoltageValidation before any binding reads it.
    /// </summary>
    [ObservableProperty]
    private string _voltageWarning = null!;

    [ObservableProperty]
    private string _telemetrySummaryText = "모니터 꺼짐 또는 값 없음";

    /// <summary>
    /// Editing the measurement re-raises VoltageCalibrationText and re-checks the apply command,
    /// because both read NewVoltMult, which parses this text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VoltageCalibrationText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyVoltageCalibrationCommand))]
    private string _measuredVoltageText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentCalibrationText))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCurrentCalibrationCommand))]
    private string _measuredCurrentText = string.Empty;

    public BatterySetupViewModel(MainViewModel owner)
    {
        Owner = owner;
        // The revision decides which failsafe actions the two action items offer.
        var rev = owner.FirmwareProtocolRevision;

        _lowActItem = SetupItemViewModel.BlockedWhileArmed(
            owner,
            "BATT_FS_LOW_ACT",
            description: "저전압 페일세이프 동작",
            note: "1차 경고 전압 도달 시 동작",
            choices: FailsafeChoiceItems.For(FailsafeKind.Battery, rev));

        _crtActItem = SetupItemViewModel.BlockedWhileArmed(
            owner,
            "BATT_FS_CRT_ACT",
            description: "위험 전압 페일세이프 동작",
            note: "2차 위험 전압 도달 시 동작",
            choices: FailsafeChoiceItems.For(FailsafeKind.Battery, rev));

        Owner.PropertyChanged += OnRevisionChanged;

        Items =
        [
            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_MONITOR",
                description: "배터리 모니터 방식",
                note: "0 끔 / 3 전압만(보드 ADC) / 4 INA226(전압·전류)",
                choices: [.. BatteryMonitorChoices.Options.Select(
                    o => new SetupChoiceItem(o.Value, o.Label, o.DisplayText))]),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_CELLS",
                description: "배터리 셀 수 (S)",
                note: "직렬 연결된 리포 셀 개수 (2S 배터리면 2)"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_CAPACITY",
                description: "배터리 총 용량 (mAh)",
                note: "배터리 정격 용량"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_LOW_VOLT",
                description: "저전압 경고 전압 (V)",
                note: "1차 배터리 부족 경고 전압"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_CRT_VOLT",
                description: "위험 저전압 (V)",
                note: "2차 심각 저전압 임계값"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_LOW_TIMER",
                description: "저전압 지속 시간 (초)",
                note: "페일세이프 발동을 위한 저전압 감지 유지 시간"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_VOLT_FILT",
                description: "전압 필터 계수",
                note: "노이즈 제거를 위한 전압 저역 통과 필터 계수"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_SHUNT",
                description: "전류 감지 션트 저항값",
                note: "전류 센서 스케일 및 션트 저항값"),

            SetupItemViewModel.BlockedWhileArmed(
                owner,
                "BATT_VOLT_MULT",
                description: "전압 분압 배율",
                note: "팩 전압 = ADC 전압 × 배율 (BATT_MONITOR 3에서만 씀)"),

            _lowActItem,
            _crtActItem,
        ];

        // The validation call runs here so VoltageWarning holds a real value from the start.
        Owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        UpdateVoltageValidation();
    }

    public MainViewModel Owner { get; }

    public IReadOnlyList<SetupItemViewModel> Items { get; }

    private void OnTelemetryBatchApplied()
    {
        // Telemetry is applied when there is no Setup or when its tab view says to update, so a
        // missing Setup never suppresses updates.
        if (Owner.Setup?.TabView.ShouldUpdate() ?? true)
        {
            ApplyTelemetry();
        }
    }

    internal void ApplyTelemetry()
    {
        bool hasVolt = Owner.TryGetTelemetry("bat.voltage", out double volt);
        bool hasCurrent = Owner.TryGetTelemetry("bat.current", out double current);
        bool hasRemaining = Owner.TryGetTelemetry("bat.remaining", out double remaining);

        // A reading missing from this batch leaves the last known value in place instead of
        // clearing it.
        if (hasVolt)
            Voltage = volt;
        if (hasCurrent)
            Current = current;
        if (hasRemaining)
            Remaining = remaining;

        // A missing voltage or one of 0 or below counts as monitor off: the summary falls back to
        // fixed text and CellVoltage is cleared, but Voltage, Current and Remaining keep their
        // last values.
        if (hasVolt && volt > 0)
        {
            // The cell count falls back to 0 when BATT_CELLS is not loaded; the per-cell part of
            // the summary is left out whenever CalculateCellVoltage returns null.
            double cells = Items.FirstOrDefault(i => i.Name == "BATT_CELLS")?.Value ?? 0;
            CellVoltage = BatteryMath.CalculateCellVoltage(volt, cells);

            string cellText = CellVoltage is double c
            ? $" (셀당 {c:0.00} V)"
            : string.Empty;

            string currentText = hasCurrent
            ? $", {current:0.0} A"
            : string.Empty;

            string remainingText = hasRemaining
            ? $", {remaining:0}%"
            : string.Empty;

            // Example: volt 12.6, cell voltage 4.2, current 2.0, remaining 80 gives "12.60 V"
            // followed by the per-cell text with "4.20 V", then ", 2.0 A, 80%".
            TelemetrySummaryText = $"{volt:0.00} V{cellText}{currentText}{remainingText}";
        }
        else
        {
            TelemetrySummaryText = "모니터 꺼짐 또는 값 없음";
            CellVoltage = null;
        }

        // The calibration texts read Voltage and Current, so they must be re-raised after every
        // batch.
        NotifyCalibration();
    }

    /// <summary>
    /// A linear search by parameter name; it returns null when no item has that name.
    /// </summary>
    private SetupItemViewModel? Item(string name) => Items.FirstOrDefault(i => i.Name == name);

    /// <summary>
    /// Stays null until BATT_MONITOR has a loaded value.
    /// </summary>
    private double? MonitorKind => Item("BATT_MONITOR")?.Value;

    /// When to offer each bench calibration. Voltage: board ADC only — INA226
    /// measures its own bus voltage, and `BATT_VOLT_MULT` is unused there, so
    /// multiplying the pad reading by it would fabricate a correction.
    /// Current: INA226 only — the board ADC has no current. OFF disables both.
    public bool ShowVoltageCalibration => MonitorKind is 3;

    public bool ShowCurrentCalibration => MonitorKind is 4;

    /// <summary>
    /// Picks guidance text by monitor kind, with separate texts for 3, for 4, for a value not yet
    /// loaded (null) and for any other value.
    /// </summary>
    public string CalibrationNotice => MonitorKind switch
    {
        3 =>
            "보드 ADC(BATT_MONITOR 3): 전압만 보정합니다. " +
            "멀티미터로 배터리 단자 전압을 재서 넣으세요.",

        4 =>
            "INA226(BATT_MONITOR 4): 전압은 칩이 직접 재므로 보정하지 않습니다. " +
            "전류는 일정한 부하(모터 테스트 등)를 걸고 전류계 값과 맞추세요.",

        _ => MonitorKind is null
             ? "파라미터를 읽으면 배터리 모니터 방식에 맞는 보정이 보입니다."
             : "배터리 모니터가 꺼져 있습니다(BATT_MONITOR 3 또는 4에서 보정).",
    };

    /// <summary>
    /// Commas are turned into dots before the invariant parse, so "12,4" reads as 12.4, while
    /// "1,234.5" becomes "1.234.5" and yields null.
    /// </summary>
    private static double? ParseInput(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    private double? NewVoltMult
    {
        get
        {
            // Needs the parsed measurement, a displayed voltage and the current BATT_VOLT_MULT
            // value; if any one is missing the result is null, which also disables the apply
            // command.
            if (ParseInput(MeasuredVoltageText) is not { } measured ||
                Voltage is not { } seen ||
                Item("BATT_VOLT_MULT")?.Value is not { } current)
            {
                return null;
            }

            return BatteryMath.CalibratedVoltMult(current, seen, measured);
        }
    }

    private double? NewShunt
    {
        get
        {
            if (ParseInput(MeasuredCurrentText) is not { } measured ||
                Current is not { } seen ||
                Item("BATT_SHUNT")?.Value is not { } current)
            {
                return null;
            }

            return BatteryMath.CalibratedShunt(current, seen, measured);
        }
    }

    /// <summary>
    /// The checks run in a fixed order, so the message names the first missing piece: multiplier
    /// not loaded, no usable display voltage, no entry, an entry that gives no result, and only
    /// then the preview.
    /// </summary>
    public string VoltageCalibrationText
    {
        get
        {
            if (Item("BATT_VOLT_MULT")?.Value is not { } current)
            {
                return "BATT_VOLT_MULT를 아직 읽지 않았습니다.";
            }

            // Display voltages below 1.0 V are treated the same as no battery connected.
            if (Voltage is not { } seen || seen < 1.0)
            {
                return "표시 전압이 없습니다 — 배터리를 연결하세요.";
            }

            if (string.IsNullOrWhiteSpace(MeasuredVoltageText))
            {
                return $"표시 {seen:0.00} V · 지금 배율 {current:0.###}";
            }

            if (NewVoltMult is not { } calibrated)
            {
                return $"실측 전압을 {1.0:0} V 이상 숫자로 넣으세요.";
            }

            return $"표시 {seen:0.00} V → 새 배율 {calibrated:0.###} (지금 {current:0.###})";
        }
    }

    public string CurrentCalibrationText
    {
        get
        {
            if (Item("BATT_SHUNT")?.Value is not { } current)
            {
                return "BATT_SHUNT를 아직 읽지 않았습니다.";
            }

            // A display current below 0.5 A is treated as too small to calibrate against.
            if (Current is not { } seen || seen < 0.5)
            {
                return $"표시 전류가 {0.5:0.0} A보다 작습니다 — 부하를 걸고 재세요.";
            }

            if (string.IsNullOrWhiteSpace(MeasuredCurrentText))
            {
                return $"표시 {seen:0.00} A · 지금 션트 {current:0.###} mΩ";
            }

            if (NewShunt is not { } calibrated)
            {
                return $"실측 전류를 {0.5:0.0} A 이상 숫자로 넣으세요.";
            }

            return $"표시 {seen:0.00} A → 새 션트 {calibrated:0.###} mΩ (지금 {current:0.###})";
        }
    }

    /// <summary>
    /// Also requires the item's own write command to be executable, so anything that blocks a
    /// manual write of BATT_VOLT_MULT also disables this button.
    /// </summary>
    private bool CanApplyVoltageCalibration()
        => NewVoltMult is not null && Item("BATT_VOLT_MULT")?.WriteCommand.CanExecute(null) == true;

    private bool CanApplyCurrentCalibration()
        => NewShunt is not null && Item("BATT_SHUNT")?.WriteCommand.CanExecute(null) == true;

    /// <summary>
    /// NewVoltMult is evaluated again when the command runs, so the value written reflects the
    /// inputs at that moment.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyVoltageCalibration))]
    private Task ApplyVoltageCalibrationAsync()
        => ApplyCalibrationAsync("BATT_VOLT_MULT", NewVoltMult, () => MeasuredVoltageText = string.Empty);

    [RelayCommand(CanExecute = nameof(CanApplyCurrentCalibration))]
    private Task ApplyCurrentCalibrationAsync()
        => ApplyCalibrationAsync("BATT_SHUNT", NewShunt, () => MeasuredCurrentText = string.Empty);

    private async Task ApplyCalibrationAsync(string name, double? value, Action clearInput)
    {
        // A null value or an unknown item name leaves the input and the item untouched.
        if (value is not { } calibrated || Item(name) is not { } item)
        {
            return;
        }

        // Formats to three decimals in invariant culture, e.g. 10.12345 becomes "10.123", and then
        // sends it through the item's normal edit-and-write path.
        item.EditText = calibrated.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        await item.WriteCommand.ExecuteAsync(null);

        // Only clear the measurement once the write succeeded;
        // on an error the entered value stays for a retry.
        if (!item.HasError)
        {
            clearInput();
        }

        // Re-raised so previews and command states match the cleared input and the item's state
        // after the write.
        NotifyCalibration();
    }

    private void NotifyCalibration()
    {
        OnPropertyChanged(nameof(ShowVoltageCalibration));
        OnPropertyChanged(nameof(ShowCurrentCalibration));
        OnPropertyChanged(nameof(CalibrationNotice));
        OnPropertyChanged(nameof(VoltageCalibrationText));
        OnPropertyChanged(nameof(CurrentCalibrationText));
        ApplyVoltageCalibrationCommand.NotifyCanExecuteChanged();
        ApplyCurrentCalibrationCommand.NotifyCanExecuteChanged();
    }

    public void UpdateVoltageValidation()
    {
        // Uses each item's pending edit when it parses, otherwise the loaded value, otherwise 0,
        // so the warning follows what the user is typing before it is written.
        var lowItem = Items.FirstOrDefault(i => i.Name == "BATT_LOW_VOLT");
        var crtItem = Items.FirstOrDefault(i => i.Name == "BATT_CRT_VOLT");

        double lVolt = lowItem?.Value ?? 0;
        double cVolt = crtItem?.Value ?? 0;

        if (lowItem != null && lowItem.TryParseEdit(out double parsedL))
        {
            lVolt = parsedL;
        }

        if (crtItem != null && crtItem.TryParseEdit(out double parsedC))
        {
            cVolt = parsedC;
        }

        VoltageWarning = BatteryMath.ValidateVoltageThresholds(lVolt, cVolt);
    }

    public string? ArmedWriteNotice => Owner.IsArmed
        ? "시동 중에는 바꿀 수 없습니다. 시동을 끈 뒤 쓰세요."
        : null;

    /// <summary>
    /// Matches ArmedWriteNotice being non-null, so bindings can toggle visibility without checking
    /// for null.
    /// </summary>
    public bool HasArmedWriteNotice => Owner.IsArmed;

    /// <summary>
    /// Both notices are computed from Owner.IsArmed, so they have to be re-raised by hand; the
    /// calibration commands depend on the items' write commands, hence the final NotifyCalibration.
    /// </summary>
    public void RefreshWriteState()
    {
        OnPropertyChanged(nameof(ArmedWriteNotice));
        OnPropertyChanged(nameof(HasArmedWriteNotice));

        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].RefreshWriteState();
        }

        NotifyCalibration();
    }

    /// <summary>
    /// preserveEdits is passed to every item unchanged; validation and calibration are then
    /// recomputed because the loaded values may have changed.
    /// </summary>
    public void ReloadFromOwner(bool preserveEdits = false)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].ReloadFromOwner(preserveEdits);
        }

        UpdateVoltageValidation();
        NotifyCalibration();
    }

    public string? RevisionNotice => FailsafeChoices.RevisionNotice(Owner.FirmwareProtocolRevision);

    public bool HasRevisionNotice => RevisionNotice is not null;

    /// <summary>
    /// Reacts only to FirmwareProtocolRevision changes, rebuilding the choices of both action items
    /// and re-raising the revision notice.
    /// </summary>
    private void OnRevisionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.FirmwareProtocolRevision))
        {
            return;
        }

        var rev = Owner.FirmwareProtocolRevision;
        _lowActItem.ReplaceChoices(FailsafeChoiceItems.For(FailsafeKind.Battery, rev));
        _crtActItem.ReplaceChoices(FailsafeChoiceItems.For(FailsafeKind.Battery, rev));
        OnPropertyChanged(nameof(RevisionNotice));
        OnPropertyChanged(nameof(HasRevisionNotice));
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // Both subscriptions made in the constructor are removed here; otherwise the owner would
        // keep this instance alive and keep calling its handlers.
        Owner.PropertyChanged -= OnRevisionChanged;

        _isDisposed = true;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
    }
}
