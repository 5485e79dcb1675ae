/*
 * Backs the outputs tab. It mirrors six motor output parameters from the owning MainViewModel into
 * editable fields and writes back only the ones that differ from the FC. It also shows live servo
 * output telemetry on eight motor bars and three PL servo bars, and runs single or sequential
 * motor tests through the FpgaFc protocol object. Data arrives through three owner events that the
 * constructor subscribes and Dispose removes: telemetry batches feed the bars, owner property
 * changes trigger parameter reloads, layout refreshes and gate notifications, and IMU changes
 * recheck the PWM type warning. Both test paths share IsTesting, _sequenceStopRequested and
 * _motorTestCancellation. A sequence only starts after RequestSequentialMotorTest has set
 * IsConfirmingSequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Outputs;

namespace Fenbetix.ViewModels;

public sealed partial class OutputsViewModel : ObservableObject, IDisposable
{
    /// <summary>펌웨어가 서보(모터) 출력을 보내 왔는지</summary>
    [ObservableProperty]
    private bool _hasReceivedServoOutputs;

    /// <summary>서보 출력 막대 8개 (서보 1~8)</summary>
    public ObservableCollection<ServoChannelOutputViewModel> MotorChannels { get; } = [];

    /// <summary>PL 서보 채널 (서보 9~11)</summary>
    public ObservableCollection<ServoChannelOutputViewModel> PlServoChannels { get; } = [];

    /// <summary>
    /// Baseline of the FC value last copied into each field, keyed by the names in
    /// OutputParameterNames. ReloadFromOwner compares a field against this baseline to tell whether
    /// the user has edited it since the last load. A null entry means the FC had no such parameter.
    /// </summary>
    private readonly Dictionary<string, double?> _loadedFcValues = new(StringComparer.Ordinal);

    /// <summary>출력 파라미터 묶음 이름</summary>
    private static readonly string[] OutputParameterNames =
        { "MOT_PWM_MIN", "MOT_PWM_MAX", "MOT_SPIN_ARM", "MOT_PWM_TYPE", "MOT_BRUSH_HZ", "MOT_THST_HOVER" };

    /// <summary>
    /// PwmMin and PwmMax are the inputs to ValidationResult, so a change re-raises the validation
    /// result and both write-gate properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationResult), nameof(CanWriteOutputSettings), nameof(CannotWriteReason))]
    private double? _pwmMin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ValidationResult), nameof(CanWriteOutputSettings), nameof(CannotWriteReason))]
    private double? _pwmMax;

    [ObservableProperty]
    private double? _spinArm;

    /// <summary>
    /// A change also re-raises PwmTypeDescription, which formats this field rather than the FC's
    /// stored value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PwmTypeDescription))]
    private double? _pwmType;

    [ObservableProperty]
    private double? _pwmFreq;

    [ObservableProperty]
    private double? _thstHover;

    /// <summary>
    /// True while WriteOutputSettingsAsync is sending values. It is part of the write gate, so a
    /// second write cannot start meanwhile.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWriteOutputSettings), nameof(CannotWriteReason))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _writeSettingsStatus;

    [ObservableProperty]
    private string? _writeSettingsError;

    /// <summary>
    /// Bound to the propeller-removed checkbox. Both CanRunMotorTest and CheckBeforeMotorTest
    /// require it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunMotorTest), nameof(CannotRunMotorTestReason))]
    private bool _isPropsRemovedConfirmed;

    /// <summary>
    /// Acts as the lock shared by single and sequential tests. It is set before the first await and
    /// cleared in each test's finally, and both test methods return early while it is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunMotorTest), nameof(CannotRunMotorTestReason), nameof(ShowMotorTestSuccess))]
    private bool _isTesting;

    /// <summary>모터 순서 테스트 전체가 돌아가는지 (확인창~마지막 모터 완료)</summary>
    [ObservableProperty]
    private bool _isSequenceRunning;

    /// <summary>"1..N 순서 돌리기"를 눌러 확인을 기다리는 중</summary>
    [ObservableProperty]
    private bool _isConfirmingSequence;

    /// <summary>
    /// Every failure path sets this to null, so ShowMotorTestSuccess hides after an error.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMotorTestSuccess))]
    private string? _motorTestStatusMessage;

    [ObservableProperty]
    private string? _motorTestErrorMessage;

    /// <summary>
    /// True only when no test is running and a status message is left over, which in practice is a
    /// completion message.
    /// </summary>
    public bool ShowMotorTestSuccess => !IsTesting && !string.IsNullOrEmpty(MotorTestStatusMessage);

    /// <summary>
    /// Lower bound enforced by OnTestDurationSecondsChanged; the upper bound is
    /// MaxTestDurationSeconds.
    /// </summary>
    public const double MinTestDurationSeconds = 0.5;

    /// <summary>
    /// Assigned by RefreshLayout. OnCurrentLayoutChanged re-raises the motor count, button text and
    /// prompt that derive from it.
    /// </summary>
    [ObservableProperty]
    private MotorLayoutInfo _currentLayout = MotorLayoutInfo.Unknown;

    /// <summary>
    /// Null when MotorOutputMap.For returns no map for this board and protocol revision.
    /// MotorOutputMapNote then falls back to explaining that the bars show raw output numbers.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MotorOutputMapNote))]
    private IReadOnlyList<int>? _motorToOutput;

    /// <summary>
    /// Defaults to 10 percent and is clamped to 0..50 by OnTestThrottlePercentChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SequenceConfirmPrompt))]
    private double _testThrottlePercent = 10;

    /// <summary>
    /// Defaults to 2 seconds and is clamped to 0.5..5 by OnTestDurationSecondsChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SequenceConfirmPrompt))]
    private double _testDurationSeconds = 2;

    /// <summary>
    /// Always eight labels. RefreshLayout replaces the list with one that names each motor's output
    /// once a map is known.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _motorTestLabels = DefaultMotorTestLabels;

    private static readonly IReadOnlyList<string> DefaultMotorTestLabels =
        new List<string>(Enumerable.Range(1, 8).Select(n => $"모터 {n}")).AsReadOnly();

    /// <summary>
    /// Last warning text seen by ApplyTelemetry, so PropertyChanged is raised only when the text
    /// actually changes rather than on every telemetry batch.
    /// </summary>
    private string? _lastPwmTypeBoardWarning;

    /// <summary>
    /// Wait loops re-check stop conditions and refresh the countdown at this interval. A 2-second
    /// test therefore polls about 20 times.
    /// </summary>
    private static readonly TimeSpan SequencePollInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Extra wait added after each motor's duration in a sequence, before the next motor is
    /// commanded.
    /// </summary>
    internal static TimeSpan SequenceGap { get; } = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Set only by StopSequentialMotorTest and cleared when a test starts. SequenceStopReason reads
    /// it, and the sequence's cancel handler uses it to tell a user stop from a disconnect.
    /// </summary>
    private bool _sequenceStopRequested;
    /// <summary>
    /// Token source of the test currently awaiting, kept so CancelMotorTestWait can interrupt it on
    /// stop, disconnect or Dispose. Each test clears it in finally only if it still points to that
    /// test's own source.
    /// </summary>
    private CancellationTokenSource? _motorTestCancellation;

    public OutputsViewModel(MainViewModel owner)
    {
        Owner = owner;

        // 서보 1~8 (쿼드 X 모터 번호에 맞춘 이름은 레이아웃 갱신 때)
        for (var n = 1; n <= 8; n++)
        {
            // Bars start with map-less labels, and only channels 1..4 are marked active.
            // RefreshLayout renames them later.
            MotorChannels.Add(new ServoChannelOutputViewModel(
                n,
                MotorOutputMap.OutputLabel(null, n),
                isMotor: true,
                isActive: n <= 4));
        }

        // PL 서보 (9~11)
        for (var n = 9; n <= 11; n++)
        {
            // PL servo numbering starts at 1: channel 10 becomes "PL 서보 2".
            PlServoChannels.Add(new ServoChannelOutputViewModel(
                n,
                $"PL 서보 {n - 8}",
                isMotor: false,
                isActive: true));
        }

        // Dispose removes these same three handlers; without that, the owner would keep this
        // instance alive.
        Owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        Owner.ImuComparison.PropertyChanged += OnImuComparisonPropertyChanged;
        // Fills the fields and layout from whatever the owner already holds, so a tab created
        // after parameters were read is not empty.
        ReloadFromOwner();
    }

    public MainViewModel Owner { get; }

    /// <summary>
    /// Forwarded from the owner, not observed here. NotifyDerived and OnOwnerPropertyChanged raise
    /// it by hand.
    /// </summary>
    public bool HasParameters => Owner.HasParameters;

    public string NoParametersNotice => "파라미터를 아직 읽지 않았습니다. 먼저 '파라미터' 탭에서 [전체 읽기]를 실행하세요.";

    /// <summary>
    /// Depends on IsConnected; OnOwnerPropertyChanged re-raises it on connect and disconnect.
    /// </summary>
    public string NoServoOutputsNotice =>
        Owner.IsConnected
            ? "FC가 SERVO_OUTPUT_RAW를 보내지 않음 (펌웨어 790983c 이상 필요)"
            : "FC에 연결되어 있지 않습니다.";

    public string SaveToFlashNotice => "쓴 값은 플래시 저장해야 재부팅 후에도 유지됩니다.";

    public string AutoStopNotice =>
        "[모두 정지] 버튼은 없습니다. 설정된 시간(최대 5초)이 지나면 FC가 자동으로 모터를 정지합니다. FC 한도: 출력 최대 50%, 시간 최대 5초, 모터 번호는 프레임 모터 수까지.";

    /// <summary>모터 테스트 화면에 보이는 칸 한도 (%)</summary>
    public double MaxTestThrottlePercent => 50;

    /// <summary>모터 테스트 화면에 보이는 칸 한도 (초)</summary>
    public double MaxTestDurationSeconds => 5;

    /// <summary>모터 테스트로 도는 모터 수 (프레임이 알려지면 모터 수, 모르면 4)</summary>
    public int MotorTestCount =>
        CurrentLayout.MotorCount > 0 ? Math.Min(CurrentLayout.MotorCount, MotorChannels.Count) : 4;

    /// <summary>순서 돌리기 버튼 이름 — 프레임 모터 수에 맞춘다</summary>
    public string SequenceButtonText => $"1..{MotorTestCount} 순서대로 돌리기";

    /// <summary>"순서 돌리기"가 프로펠러 제거 확인창에 띄우는 문구</summary>
    public string SequenceConfirmPrompt =>
        $"프로펠러를 제거했나요? 모터 1부터 {MotorTestCount}까지 하나씩 {TestThrottlePercent:F0}%로 {TestDurationSeconds:F1}초씩 돌립니다. " +
        "실패 응답·멈춤·시동·연결 끊김이 생기면 다음 모터로 넘어가지 않습니다.";

    /// <summary>모터→출력 대응 설명 (0.8.0 이상 FC에서만)</summary>
    public string? MotorOutputMapNote
    {
        get
        {
            // Reads the map once so the null check and the pairing use the same list.
            var map = MotorToOutput;
            if (map == null)
            {
                return "막대는 출력 번호(servo.outN)입니다. 모터→출력 대응은 FC 펌웨어 0.8.0(규약 판 8) 이상의 xfc01·Dock 쿼드 X에서만 보입니다.";
            }

            // Index i is motor i+1 and the element is its output. A map of [3, 1] yields "모터 1→출력
            // 3, 모터 2→출력 1". A caveat is appended only when FcProductId equals 2.
            var pairs = string.Join(", ", map.Select((output, i) => $"모터 {i + 1}→출력 {output}"));
            return "모터→출력: " + pairs +
                   (Owner.FcProductId == 2 ? " (xfc01 PCB 좌표로 확인, 실제 모터 순서 확인 전)" : string.Empty);
        }
    }

    // ===== 파생 값 =====

    public string PwmTypeDescription =>
        PwmType is { } pwmType ? OutputRangeValidator.FormatPwmType(pwmType) : "FC에 없음";

    /// <summary>보드에 맞지 않는 MOT_PWM_TYPE가 보일 때 보여 줄 경고. 알려진 펌웨어 한계라 연결 중에는 숨기지 않는다.</summary>
    public string? PwmTypeBoardWarning
    {
        get
        {
            // Returns null when disconnected. OnOwnerPropertyChanged raises this property on
            // connection changes, so the warning clears without waiting for telemetry.
            if (!Owner.IsConnected)
            {
                // 연결이 끊기면 보여 줄 일이 사라지므로 굳이 다시 그리지 않는다 (OnOwnerPropertyChanged에서 직접 갱신)
                return null;
            }

            // Uses the owner's stored MOT_PWM_TYPE, not the edited PwmType field, so the warning
            // follows the FC rather than an unsent edit. Board detection combines the firmware
            // version with the IMU tab's HasImu1.
            return OutputRangeValidator.Xfc01PwmTypeWarning(
                FcFirmwareVersion.IsXfc01(Owner.FpgaFc?.FirmwareVersion, Owner.ImuComparison.HasImu1),
                Owner.FindParameter("MOT_PWM_TYPE")?.Value);
        }
    }

    /// <summary>
    /// Recomputed on every read from the current PwmMin and PwmMax.
    /// </summary>
    public (bool IsValid, string Message) ValidationResult => OutputRangeValidator.Validate(PwmMin, PwmMax);

    /// <summary>
    /// All five conditions must hold. CannotWriteReason reports the first one that fails.
    /// </summary>
    public bool CanWriteOutputSettings =>
        Owner.IsConnected && HasParameters && !Owner.IsArmed && ValidationResult.IsValid && !IsBusy;

    public string? CannotWriteReason
    {
        get
        {
            // Checks run in the same order as CanWriteOutputSettings, so this returns null exactly
            // when writing is allowed.
            if (!Owner.IsConnected)
            {
                return "FC에 연결되어 있지 않습니다.";
            }

            if (!HasParameters)
            {
                return "먼저 파라미터를 읽어야 합니다.";
            }

            if (Owner.IsArmed)
            {
                return "기체가 시동(ARM) 상태입니다. 시동을 해제해야 출력 설정을 쓸 수 있습니다.";
            }

            if (!ValidationResult.IsValid)
            {
                return ValidationResult.Message;
            }

            if (IsBusy)
            {
                return "다른 파라미터 쓰기가 진행 중입니다.";
            }

            return null;
        }
    }

    /// <summary>
    /// Reads IsArmed, while CheckBeforeMotorTest reads IsArmedNow at the moment a test starts.
    /// </summary>
    public bool CanRunMotorTest =>
        Owner.IsConnected && Owner.FpgaFc != null && !Owner.IsArmed && IsPropsRemovedConfirmed && !IsTesting;

    public string? CannotRunMotorTestReason
    {
        get
        {
            // The props confirmation is reported first, ahead of the connection checks, even
            // though the gate lists it later. The result is null only when every condition passes.
            if (!IsPropsRemovedConfirmed)
            {
                return "'프롭(프로펠러)을 모두 제거했습니다' 체크를 완료해야 테스트할 수 있습니다.";
            }

            if (!Owner.IsConnected)
            {
                return "FC에 연결되어 있지 않습니다.";
            }

            if (Owner.FpgaFc == null)
            {
                return "MAVLink 프로토콜을 지원하지 않는 연결입니다.";
            }

            if (Owner.IsArmed)
            {
                return "기체가 시동(ARM) 상태입니다. 시동을 해제해야 모터 테스트를 할 수 있습니다.";
            }

            if (IsTesting)
            {
                return "모터 테스트가 진행 중입니다.";
            }

            return null;
        }
    }

    [RelayCommand]
    public async Task WriteOutputSettingsAsync()
    {
        // Shows the gate's reason instead of silently ignoring the command.
        if (!CanWriteOutputSettings)
        {
            WriteSettingsError = CannotWriteReason;
            return;
        }

        // 시동(Arm) 중에는 쓰기를 시작하지 않는다 (CanWriteOutputSettings가 이미 막지만 방어적으로 한 번 더)
        if (Owner.IsArmedNow)
        {
            WriteSettingsError = "기체가 시동(ARM) 상태입니다. 시동을 해제해야 출력 설정을 쓸 수 있습니다.";
            return;
        }

        // Clears the previous run's messages so only this attempt's outcome shows.
        WriteSettingsStatus = null;
        WriteSettingsError = null;

        // Collects only values that differ from the FC, so unchanged parameters are not resent.
        var writes = new List<(string Name, double Value)>();
        foreach (var name in OutputParameterNames)
        {
            // A blank (null) field is skipped, so clearing a box never writes anything.
            if (GetField(name) is not { } value)
            {
                continue;
            }

            var row = Owner.FindParameter(name);
            // Skips parameters the FC does not expose (no row). The comparison uses float
            // precision, so a value that differs only beyond float32 precision does not count as
            // changed. The row's own name is written, which may be an alias of the field's name.
            if (row != null && !SameValue(value, row.Value))
            {
                writes.Add((row.Name, value));
            }
        }

        // Nothing to send, so it returns before IsBusy is touched.
        if (writes.Count == 0)
        {
            WriteSettingsStatus = "FC 값과 다른 항목이 없어 쓰지 않았습니다.";
            return;
        }

        // Disables the write gate for the whole loop; the finally block restores it.
        IsBusy = true;
        try
        {
            for (var i = 0; i < writes.Count; i++)
            {
                // Rechecked before every write, so arming or a disconnect mid-run stops the rest.
                // With three writes pending and arming before the third, the message says 2 of 3
                // were written.
                var armedBeforeWrite = Owner.IsArmedNow;
                if (armedBeforeWrite || !Owner.IsConnected)
                {
                    WriteSettingsError =
                        $"{writes.Count}개 중 {i}개를 쓰고 멈췄습니다. " +
                        (armedBeforeWrite ? "기체가 시동(ARM) 상태가 되었습니다." : "FC 연결이 끊겼습니다.");
                    return;
                }

                var (name, value) = writes[i];
                // Writes are awaited one at a time. A non-null error string stops the loop and
                // reports how many writes succeeded first.
                var error = await Owner.WriteParameterValueAsync(name, value);
                if (error != null)
                {
                    WriteSettingsError = $"{writes.Count}개 중 {i}개를 쓰고 멈췄습니다. {error}";
                    return;
                }

                // 쓰기 성공을 FC에서 읽을 때까지 기다리지 않고, 화면의 기준선을 미리 맞춘다.
                var row = Owner.FindParameter(name);
                // Records the row's current value as the new baseline under the canonical name,
                // the key ReloadFromOwner uses, even when row.Name is an alias.
                if (row != null)
                {
                    _loadedFcValues[ParameterNameAliases.ToNewName(name)] = row.Value;
                }
            }

            // Lists the names that were actually written, followed by the owner's note about
            // written values.
            WriteSettingsStatus = $"출력 설정 {writes.Count}개({string.Join(", ", writes.Select(w => w.Name))})를 전송했습니다. {Owner.WrittenValueNote}";
        }
        finally
        {
            // Runs on success, early return and exception alike, so the gate cannot stay closed.
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task RunMotorTestAsync(int motorNumber)
    {
        // 한 번에 모터 하나만 돈다 (명세서 1.3: 이전 테스트가 돌아가는 동안 추가 명령 거부)
        if (IsTesting)
        {
            // Only one test at a time; a click during a test does nothing.
            return;
        }

        // CheckBeforeMotorTest has already set the error message when it returns null.
        var fpgaFc = CheckBeforeMotorTest();
        if (fpgaFc == null)
        {
            return;
        }

        // 확인 창을 거치지 않은 단일 모터 테스트라면 지난 확인 상태가 남지 않게 지운다
        IsConfirmingSequence = false;
        // From here until finally, this test owns the shared test state.
        IsTesting = true;
        _sequenceStopRequested = false;
        MotorTestErrorMessage = null;
        MotorTestStatusMessage = $"모터 {motorNumber} 테스트 중 ({TestThrottlePercent:F0}%, {TestDurationSeconds:F1}초)...";

        // A fresh source per test, published so a disconnect or Dispose can cancel the awaits
        // below. `using` disposes it when the method ends.
        using var cancellation = new CancellationTokenSource();
        _motorTestCancellation = cancellation;
        try
        {
            // Snapshots the settings so edits made during the test do not change this run's
            // messages or countdown.
            var throttlePercent = TestThrottlePercent;
            var durationSeconds = TestDurationSeconds;

            // Awaits the FC's response. A rejection or error arrives as an exception and is
            // handled by the general catch.
            await fpgaFc.MotorTestAsync(motorNumber, throttlePercent, durationSeconds, cancellation.Token);

            // 명령이 받아들여졌어도 제어 루프가 멈춘 채라면 모터는 돌지 않는다 — 성공으로 보이지 않게 한다.
            if (ControlLoopStoppedReason() is { } stopped)
            {
                // The FC accepted the command but reports a control rate of exactly zero, so the
                // test is reported as not running.
                MotorTestStatusMessage = null;
                MotorTestErrorMessage = $"FC가 모터 {motorNumber} 테스트 명령을 받았지만 {stopped}";
                return;
            }

            // Local countdown for display only; the FC stops the motor on its own timer. Remaining
            // time is floored at 0 for the last partial poll.
            var until = DateTime.UtcNow + TimeSpan.FromSeconds(durationSeconds);
            while (DateTime.UtcNow < until)
            {
                var remaining = Math.Max(0, (until - DateTime.UtcNow).TotalSeconds);
                MotorTestStatusMessage = $"모터 {motorNumber} 회전 중 ({throttlePercent:F0}%, 남은 {remaining:F1}초)...";

                // Honors the token, so cancellation surfaces here as OperationCanceledException.
                await Task.Delay(SequencePollInterval, cancellation.Token);

                // 설정 시간이 아직 남았는데 XGCS가 보낸 명령을 포기했다면 "완료"로 보이지 않게 한다.
                if (SequenceStopReason(fpgaFc) is { } stopReason)
                {
                    // A stop, disconnect, reconnect or arming during the countdown ends the
                    // display. The message notes that the FC still stops the motor itself.
                    MotorTestStatusMessage = null;
                    MotorTestErrorMessage =
                        $"모터 {motorNumber} 테스트 표시를 멈췄습니다. {stopReason} FC는 설정 시간 뒤 스스로 모터를 멈춥니다.";
                    return;
                }
            }

            MotorTestStatusMessage =
                $"모터 {motorNumber} 테스트 완료 ({throttlePercent:F0}%, {durationSeconds:F1}초 — FC가 시간이 지나 자동 정지)";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellation of this test's own token lands here; other
            // OperationCanceledExceptions fall through to the general catch.
            MotorTestStatusMessage = null;
            MotorTestErrorMessage = $"연결이 끊겨 모터 {motorNumber} 테스트 응답 기다림을 그만두었습니다. " +
                                    "FC가 명령을 받았다면 설정된 시간 뒤 스스로 멈춥니다.";
        }
        catch (Exception ex)
        {
            // Appends the FC's own status text, which takes about half a second to collect.
            MotorTestErrorMessage = ex.Message + await FcMotorTestTextAsync();
            MotorTestStatusMessage = null;
        }
        finally
        {
            // A newer test may have replaced the field already; clearing it unconditionally would
            // drop that test's token.
            if (ReferenceEquals(_motorTestCancellation, cancellation))
            {
                _motorTestCancellation = null;
            }

            // Releases the lock last, after the messages are final.
            IsTesting = false;
        }
    }

    [RelayCommand]
    public void RequestSequentialMotorTest()
    {
        // Enters the confirm state only when no test is running and the pre-checks pass; a failed
        // check leaves its error shown.
        if (IsTesting || CheckBeforeMotorTest() == null)
        {
            return;
        }

        // 새로 실행 중이던 순차 테스트와 무관하게 확인부터 다시 받는다
        MotorTestErrorMessage = null;
        MotorTestStatusMessage = null;
        // RunSequentialMotorTestAsync proceeds only while this is set.
        IsConfirmingSequence = true;
    }

    [RelayCommand]
    public void CancelSequenceConfirm()
    {
        // Dropping the flag makes a later RunSequentialMotorTestAsync call a no-op until
        // confirmation is requested again.
        IsConfirmingSequence = false;
    }

    /// <summary>사용자가 중단을 누르면 기다림을 그만두고 남은 모터로 넘어가지 않는다.</summary>
    [RelayCommand]
    public void StopSequentialMotorTest()
    {
        // Acts only during a sequence. The flag is set before cancelling so the cancel handler
        // reports a user stop, not a disconnect.
        if (IsSequenceRunning)
        {
            _sequenceStopRequested = true;
            CancelMotorTestWait();
        }
    }

    [RelayCommand]
    public async Task RunSequentialMotorTestAsync()
    {
        // Runs only right after confirmation and never over another test.
        if (!IsConfirmingSequence || IsTesting)
        {
            return;
        }

        // The confirmation is consumed before the checks, so a failed check requires a new
        // request.
        IsConfirmingSequence = false;
        var fpgaFc = CheckBeforeMotorTest();
        if (fpgaFc == null)
        {
            return;
        }

        // Snapshots the count, throttle and duration so layout or setting changes mid-sequence do
        // not alter this run.
        var motorCount = MotorTestCount;
        var throttlePercent = TestThrottlePercent;
        var durationSeconds = TestDurationSeconds;

        IsTesting = true;
        IsSequenceRunning = true;
        _sequenceStopRequested = false;
        MotorTestErrorMessage = null;

        using var cancellation = new CancellationTokenSource();
        _motorTestCancellation = cancellation;
        // Declared outside the try so the catch blocks can report which motor was reached.
        var motor = 0;
        try
        {
            for (motor = 1; motor <= motorCount; motor++)
            {
                // Checked before each motor. Stopping before motor 3 of 4 reports "2/4", the last
                // motor that was started.
                if (SequenceStopReason(fpgaFc) is { } stopReason)
                {
                    MotorTestStatusMessage = null;
                    MotorTestErrorMessage = $"모터 {motor - 1}/{motorCount}까지 돌리고 멈췄습니다. {stopReason}";
                    return;
                }

                MotorTestStatusMessage = $"순서 돌리기: 모터 {motor}/{motorCount} ({throttlePercent:F0}%, {durationSeconds:F1}초)...";

                // Motors are numbered from 1 up to the snapshot count; each waits for the FC's
                // response before the countdown.
                await fpgaFc.MotorTestAsync(motor, throttlePercent, durationSeconds, cancellation.Token);

                // 명령이 받아들여졌어도 제어 루프가 멈춘 채라면 모터는 돌지 않는다 — 완료로 보이지 않게 한다.
                if (ControlLoopStoppedReason() is { } stopped)
                {
                    // Stops the sequence, because later motors would not spin either while the
                    // control rate reads zero.
                    MotorTestStatusMessage = null;
                    MotorTestErrorMessage =
                        $"순서 돌리기를 모터 {motor}/{motorCount}에서 멈췄습니다. FC가 명령을 받았지만 {stopped}";
                    return;
                }

                // Each motor waits its duration plus the gap: 2 s plus 300 ms gives 2.3 s before
                // the next motor.
                var until = DateTime.UtcNow + TimeSpan.FromSeconds(durationSeconds) + SequenceGap;
                while (DateTime.UtcNow < until)
                {
                    await Task.Delay(SequencePollInterval, cancellation.Token);
                    if (SequenceStopReason(fpgaFc) is { } waitStopReason)
                    {
                        MotorTestStatusMessage = null;
                        MotorTestErrorMessage = $"모터 {motor}/{motorCount}에서 멈췄습니다. {waitStopReason} " +
                                                "지금 돌던 모터는 FC가 설정 시간 뒤 스스로 멈춥니다.";
                        return;
                    }
                }
            }

            // Reached only when every motor passed all checks.
            MotorTestStatusMessage = $"순서 돌리기 완료 — 모터 1~{motorCount}을 차례로 돌렸습니다 (각각 지정 시간 뒤 자동 정지).";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The flag distinguishes a user stop from other cancellations such as a disconnect or
            // Dispose.
            MotorTestStatusMessage = null;
            MotorTestErrorMessage =
                (_sequenceStopRequested ? $"순서 돌리기를 모터 {motor}/{motorCount}에서 멈췄습니다. "
                                         : $"연결이 끊겨 순서 돌리기를 모터 {motor}/{motorCount}에서 그만두었습니다. ") +
                "FC가 명령을 받았다면 지금 모터는 설정된 시간 뒤 스스로 멈춥니다.";
        }
        catch (Exception ex)
        {
            MotorTestStatusMessage = null;
            // Any other exception ends the sequence at the current motor.
            MotorTestErrorMessage = $"순서 돌리기를 모터 {motor}/{motorCount}에서 멈췄습니다. {ex.Message}";
        }
        finally
        {
            // Same ownership check as the single test, so a newer test's token source is not
            // discarded.
            if (ReferenceEquals(_motorTestCancellation, cancellation))
            {
                _motorTestCancellation = null;
            }

            // Both flags are cleared together, which ends the sequence and releases the test lock.
            IsSequenceRunning = false;
            IsTesting = false;
        }
    }

    /// <summary>
    /// 제어 루프가 멈춘 채로 받아들인 모터 테스트는 모터가 돌지 않는다 (기본 정보 탭 상단이 같은 이유를 보여 준다).
    /// 확인할 원격 측정값 자체가 없으면 판단하지 않는다.
    /// </summary>
    private string? ControlLoopStoppedReason()
    {
        // Returns null when the sys.ctrl_hz row is missing or stale. Only a fresh reading of
        // exactly zero produces a reason.
        var hz = Owner.FindTelemetryRow("sys.ctrl_hz");
        if (hz is null || hz.IsStale || hz.Value != 0)
        {
            return null;
        }

        return "제어 루프가 돌지 않아(CTRL_HZ 0 — IMU가 부팅 때 응답하지 않음) 모터가 돌지 않습니다. 기본 정보 탭 IMU 줄과 FC 메시지를 확인하고 FC를 재부팅하세요.";
    }

    /// <summary>
    /// 명령이 FC에 닿은 뒤의 FC 말 — FC가 "motor test arm disabled" 같은 이유로 거부해도 응답은
    /// 받았으니 연결 끊김으로 보일 수 있다. 메시지에 이유를 싣는다.
    /// </summary>
    private async Task<string> FcMotorTestTextAsync()
    {
        // Gives the FC's status text time to arrive after the error.
        await Task.Delay(TimeSpan.FromMilliseconds(500));
        // Only messages from the last 3 seconds count, so text from an earlier test is not
        // attached.
        var since = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(3);
        // Picks the newest status text containing "motor test", ignoring case.
        var text = Owner.StatusTextLogs
            .Where(l => l.Timestamp >= since && l.Text.Contains("motor test", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(l => l.Timestamp)
            .Select(l => l.Text)
            .FirstOrDefault();
        // With no matching text, the caller's message gets nothing appended.
        return text == null ? string.Empty : $" FC 이유: \"{text}\"";
    }

    /// <summary>모터 테스트를 더 꼬지 않고 멈추는 꼭 필요한 겨우 — 그 밖에는 FC 거부도 타임아웃으로 풀린다 (명세서 5.7)</summary>
    private string? SequenceStopReason(FpgaFcProtocol started)
    {
        // The order decides the reported reason: user stop first, then connection, then arming.
        if (_sequenceStopRequested)
        {
            return "사용자가 멈췄습니다.";
        }

        // The reference comparison also catches a reconnect: IsConnected may be true again, but
        // with a different protocol object than the one the test started on.
        if (!Owner.IsConnected || !ReferenceEquals(Owner.FpgaFc, started))
        {
            return "FC 연결이 끊겼습니다.";
        }

        if (Owner.IsArmedNow)
        {
            return "기체가 시동(ARM) 상태가 되었습니다.";
        }

        return null;
    }

    /// <summary>모터 테스트/순서 돌리기 전에 막을 이유가 없는지 확인한다. 문제가 있으면 오류를 보여 주고 null을 돌린다.</summary>
    private FpgaFcProtocol? CheckBeforeMotorTest()
    {
        // Captures the protocol object that the caller then passes to SequenceStopReason for the
        // reconnect check.
        var fpgaFc = Owner.FpgaFc;
        if (fpgaFc == null)
        {
            // The wording depends on whether a connection without FpgaFc exists.
            MotorTestErrorMessage = Owner.IsConnected
                ? "시뮬레이터에 연결되어 있어 모터 테스트를 할 수 없습니다. 실제 FC에 연결하세요."
                : "FC에 연결되어 있지 않습니다.";
            return null;
        }

        // Uses the live armed state at the moment a test starts.
        if (Owner.IsArmedNow)
        {
            MotorTestErrorMessage = "기체가 시동 중이므로 모터 테스트를 실행할 수 없습니다.";
            return null;
        }

        if (!IsPropsRemovedConfirmed)
        {
            MotorTestErrorMessage = "프로펠러 제거 확인이 필요합니다.";
            return null;
        }

        return fpgaFc;
    }

    /// <summary>
    /// Does nothing when no test is waiting.
    /// </summary>
    private void CancelMotorTestWait() => _motorTestCancellation?.Cancel();

    // ===== 이벤트 처리 (UI 스레드) =====

    private void OnTelemetryBatchApplied()
    {
        // TabView decides whether the bars are refreshed for this batch.
        if (TabView.ShouldUpdate())
        {
            ApplyTelemetry();
        }
        else if (!HasReceivedServoOutputs && Owner.TryGetTelemetry("servo.out1", out _))
        {
            // 수신 여부는 탭이 숨어 있어도 기록한다 (사유 문구가 항상 맞도록)
            HasReceivedServoOutputs = true;
        }
    }

    // ===== 실시간 갱신 조절 =====

    private LazyView? _tabView;

    /// <summary>
    /// Created on first use with ApplyTelemetry as its callback.
    /// </summary>
    public LazyView TabView => _tabView ??= new LazyView(ApplyTelemetry);

    internal void ApplyTelemetry()
    {
        // PWM 종류가 보드와 맞지 않는지 다시 판단
        if (PwmTypeBoardWarning != _lastPwmTypeBoardWarning)
        {
            // Reads the warning through the property each time; it is recomputed on every read.
            _lastPwmTypeBoardWarning = PwmTypeBoardWarning;
            OnPropertyChanged(nameof(PwmTypeBoardWarning));
        }

        var hasAny = false;
        for (var n = 1; n <= 8; n++)
        {
            // Channels missing from this batch keep their last value.
            if (Owner.TryGetTelemetry($"servo.out{n}", out var raw))
            {
                // Servo n maps to list index n-1, so servo 1 fills MotorChannels[0].
                MotorChannels[n - 1].RawValue = raw;
                hasAny = true;
            }
        }

        for (var n = 9; n <= 11; n++)
        {
            if (Owner.TryGetTelemetry($"servo.out{n}", out var raw))
            {
                // Servo n maps to index n-9, so servo 9 fills PlServoChannels[0].
                PlServoChannels[n - 9].RawValue = raw;
                hasAny = true;
            }
        }

        // HasReceivedServoOutputs is only ever set to true here and in OnTelemetryBatchApplied.
        // ResetServoOutputs clears it on disconnect.
        if (hasAny && !HasReceivedServoOutputs)
        {
            HasReceivedServoOutputs = true;
        }
    }

    /// <summary>파라미터 묶음에서 다시 채운다 (읽기가 끝났을 때)</summary>
    public void ReloadFromOwner()
    {
        if (!HasParameters)
        {
            // Without parameters, the baselines and all six fields are cleared, while the layout
            // is still refreshed.
            RefreshLayout();
            _loadedFcValues.Clear();
            foreach (var name in OutputParameterNames)
            {
                SetField(name, null);
            }
        }
        else
        {
            RefreshLayout();
            foreach (var name in OutputParameterNames)
            {
                // Null when the FC lacks the parameter, which then also clears the field.
                var value = Owner.FindParameter(name)?.Value;

                // 사용자가 수정 중일 때 별칭만 바뀌어 다시 불러온 경우도 입력칸을 지우지 않는다.
                if (!_loadedFcValues.TryGetValue(name, out var previous) ||
                    previous is not { } previousValue ||
                    SameValue(GetField(name), previousValue) ||
                    !SameValue(value, previousValue))
                {
                    // Overwrites the field unless it has been edited and the FC value is
                    // unchanged. Baseline 1000, field 1100, FC still 1000: the edit is kept. FC
                    // now 1050: the field becomes 1050. No baseline or a null baseline: the field
                    // is overwritten.
                    SetField(name, value);
                }

                // The baseline always follows the FC, whether or not the field was replaced.
                _loadedFcValues[name] = value;
            }
        }

        // Raises the computed properties that depend on the reloaded values.
        NotifyDerived();
    }

    /// <summary>프레임 파라미터·FC 보드·규약 판으로 모터 배치와 모터→출력 대응, 막대·모터 테스트 이름을 다시 정한다</summary>
    private void RefreshLayout()
    {
        // Combines FRAME_CLASS, FRAME_TYPE and the protocol revision; missing parameters are
        // passed as null.
        CurrentLayout = MotorLayout.DetermineLayout(
            Owner.FindParameter("FRAME_CLASS")?.Value, Owner.FindParameter("FRAME_TYPE")?.Value, Owner.FirmwareProtocolRevision);
        var map = MotorOutputMap.For(Owner.FcProductId, Owner.FirmwareProtocolRevision);
        // Assigns only when the contents differ, so a reload with the same map raises no change
        // notifications.
        if (!SameMap(map, MotorToOutput))
        {
            MotorToOutput = map;
        }

        foreach (var channel in MotorChannels)
        {
            // Renames the bars by channel number using the new map, which may be null.
            channel.Name = MotorOutputMap.OutputLabel(map, channel.ChannelNumber);
        }

        // A map shorter than eight leaves the remaining motors with plain labels; a four-entry map
        // names outputs for motors 1..4 only.
        MotorTestLabels = map == null
            ? DefaultMotorTestLabels
            : Enumerable.Range(1, 8).Select(n => n <= map.Count ? $"모터 {n} (출력 {map[n - 1]})" : $"모터 {n}").ToList();
    }

    private static bool SameMap(IReadOnlyList<int>? a, IReadOnlyList<int>? b)
    {
        // Two nulls are equal; null and a list are not; two lists must match element by element.
        if (a == null)
        {
            return b == null;
        }

        return b != null && a.SequenceEqual(b);
    }

    // ===== 파라미터 이름 (FC 파라미터 이름·별칭은 Owner가 관리) =====
    // 새 이름(MOT_BRUSH_HZ)과 옛 이름(MOT_PWM_FREQ)은 화면을 그리는 쪽에서만 고른다. 읽어 온 값이 key다. 명세서 5.8

    public string PwmFreqParameterName => Owner.FcParameterName("MOT_BRUSH_HZ");

    public string PwmFreqToolTip =>
        "브러시 모터 PWM 주파수 (Hz). FW 0.5.0부터 MOT_BRUSH_HZ, 그 전 펌웨어는 MOT_PWM_FREQ.";

    /// <summary>
    /// These computed properties have no attribute linking them to the fields that ReloadFromOwner
    /// sets.
    /// </summary>
    private void NotifyDerived()
    {
        OnPropertyChanged(nameof(PwmFreqParameterName));
        OnPropertyChanged(nameof(HasParameters));
        OnPropertyChanged(nameof(PwmTypeDescription));
        OnPropertyChanged(nameof(PwmTypeBoardWarning));
        OnPropertyChanged(nameof(ValidationResult));
        OnPropertyChanged(nameof(CanWriteOutputSettings));
        OnPropertyChanged(nameof(CannotWriteReason));
        OnPropertyChanged(nameof(CanRunMotorTest));
        OnPropertyChanged(nameof(CannotRunMotorTestReason));
    }

    /// <summary>
    /// Accepts only the six names in OutputParameterNames and throws on any other, so a name added
    /// to that array also needs a case here and in SetField.
    /// </summary>
    private double? GetField(string name) => name switch
    {
        "MOT_PWM_MIN" => PwmMin,
        "MOT_PWM_MAX" => PwmMax,
        "MOT_SPIN_ARM" => SpinArm,
        "MOT_PWM_TYPE" => PwmType,
        "MOT_BRUSH_HZ" => PwmFreq,
        "MOT_THST_HOVER" => ThstHover,
        _ => throw new ArgumentOutOfRangeException(nameof(name), name, null),
    };

    private void SetField(string name, double? value)
    {
        switch (name)
        {
            case "MOT_PWM_MIN": PwmMin = value; break;
            case "MOT_PWM_MAX": PwmMax = value; break;
            case "MOT_SPIN_ARM": SpinArm = value; break;
            case "MOT_PWM_TYPE": PwmType = value; break;
            case "MOT_BRUSH_HZ": PwmFreq = value; break;
            case "MOT_THST_HOVER": ThstHover = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(name), name, null);
        }
    }

    /// <summary>float32로 저장하므로 비교는 float32 기준이다 (명세서 7.5)</summary>
    private static bool SameValue(double? a, double? b)
    {
        // Two nulls are equal; null against a value is not. Values are cast to float before
        // comparing, so tiny double differences that vanish at float32 precision count as equal.
        if (a == null)
        {
            return b == null;
        }

        return b != null && (float)a.Value == (float)b.Value;
    }

    private void ResetServoOutputs()
    {
        // Called on disconnect; zeroing the bars keeps stale outputs from showing.
        HasReceivedServoOutputs = false;
        foreach (var ch in MotorChannels)
        {
            ch.RawValue = 0;
        }

        foreach (var ch in PlServoChannels)
        {
            ch.RawValue = 0;
        }
    }

    partial void OnCurrentLayoutChanged(MotorLayoutInfo value)
    {
        // Raised by hand because these computed properties read CurrentLayout.
        OnPropertyChanged(nameof(MotorTestCount));
        OnPropertyChanged(nameof(SequenceButtonText));
        OnPropertyChanged(nameof(SequenceConfirmPrompt));
    }

    partial void OnTestThrottlePercentChanged(double value)
    {
        // Non-finite input becomes 0, then the value is clamped to 0..50, so 80 becomes 50.
        // Assigning the clamped value re-enters this handler, which then sees no change and stops.
        var clamped = Math.Clamp(double.IsFinite(value) ? value : 0, 0, MaxTestThrottlePercent);
        if (clamped != value)
        {
            TestThrottlePercent = clamped;
        }
    }

    partial void OnTestDurationSecondsChanged(double value)
    {
        // Non-finite input becomes 0.5, then the value is clamped to 0.5..5: 0.2 becomes 0.5 and 9
        // becomes 5.
        var clamped = Math.Clamp(double.IsFinite(value) ? value : MinTestDurationSeconds, MinTestDurationSeconds, MaxTestDurationSeconds);
        if (clamped != value)
        {
            TestDurationSeconds = clamped;
        }
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new parameter set reloads the fields, while board or protocol changes only redo the
        // layout.
        if (e.PropertyName is nameof(MainViewModel.HasParameters) or nameof(MainViewModel.Parameters))
        {
            ReloadFromOwner();
        }
        else if (e.PropertyName is nameof(MainViewModel.FirmwareProtocolRevision) or nameof(MainViewModel.FcProductId))
        {
            RefreshLayout();
        }
        else if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsArmed))
        {
            if (e.PropertyName == nameof(MainViewModel.IsConnected))
            {
                // On disconnect: the bars are zeroed, any test wait is cancelled, and a pending
                // sequence confirmation is dropped.
                if (!Owner.IsConnected)
                {
                    ResetServoOutputs();
                    CancelMotorTestWait();
                    IsConfirmingSequence = false;
                }

                OnPropertyChanged(nameof(NoServoOutputsNotice));
                OnPropertyChanged(nameof(PwmTypeBoardWarning));
            }

            // Connection and arming changes both affect both gates and their reasons.
            OnPropertyChanged(nameof(CanWriteOutputSettings));
            OnPropertyChanged(nameof(CannotWriteReason));
            OnPropertyChanged(nameof(CanRunMotorTest));
            OnPropertyChanged(nameof(CannotRunMotorTestReason));
        }
    }

    private void OnImuComparisonPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // 기본 정보 탭에서 IMU#1 키트를 확인하면 PWM 종류 경고 판단을 다시 한다
        if (e.PropertyName == nameof(ImuComparisonViewModel.HasImu1))
        {
            // HasImu1 is an input to the board detection behind the PWM type warning.
            OnPropertyChanged(nameof(PwmTypeBoardWarning));
        }
    }

    public void Dispose()
    {
        // A second call returns immediately, so handlers are not removed twice.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Cancels any running test wait before unsubscribing; the test's catch then reports it.
        CancelMotorTestWait();
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        Owner.ImuComparison.PropertyChanged -= OnImuComparisonPropertyChanged;
    }

    /// <summary>
    /// Set only by Dispose.
    /// </summary>
    private bool _isDisposed;
}
