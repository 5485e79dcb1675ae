/*
 * Drives the firmware upload tool. Picking a folder loads a FirmwareBundle and lists its three
 * payloads with sizes and CRC32 values. The start command stays enabled only while
 * FirmwareUploadPreconditions accepts the owner's serial, connection, arm and upload state plus
 * both user confirmations. Starting hands the bundle to the owner's UploadFirmwareAsync with a
 * fresh cancellation source and a progress chain. In that chain, StageTracker records the reached
 * stage at once on the reporting thread, and Progress later delivers the report to
 * OnUploadProgress, which advances the seven-item stage list. The result or exception becomes
 * success or failure flags, a message and recovery text. Most shown values are computed from the
 * owner, so its property changes are relayed, and Dispose detaches that handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Files;
using Fenbetix.Core.Firmware;

namespace Fenbetix.ViewModels.Tools;

/// <summary>
/// 툴 ● FC 펌웨어 업로드.
/// 펌웨어 build 폴더(firmware.bin + xip.bin + params.meta)를 고르고 시동 해제·프로펠러 제거 확인을
/// 넘긴 뒤 기존 포트로 업로드한다. 앱 쪽이 콘솔 명령 exit·bootloader를 보내지 않는다.
/// 페이로드는 Core의 <see cref="FirmwareBundle.LoadFromFolder"/>가 들고, 시작 조건은
/// <see cref="FirmwareUploadPreconditions"/>가, 실패 후 안내는 <see cref="FirmwareUploadRecovery"/>가
/// 결정한다 — 이 VM은 Core에 맡긴 뷰(status {Success, Failure, message, details}).
/// </summary>
public sealed partial class FirmwareUploadViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fixed, ordered list of stage rows. OnUploadProgress compares each row's StageNumber with the
    /// integer of the reported stage, so each number must equal its stage's integer value for the
    /// ordering to be right.
    /// </summary>
    private readonly ObservableCollection<FirmwareUploadStageItemViewModel> stages;
    /// <summary>
    /// Replaced by a new source on every start, and disposed first, so Cancel always targets the
    /// current upload.
    /// </summary>
    private CancellationTokenSource? uploadCancellation;
    private FirmwareUploadProgress? lastProgress;

    /// <summary>
    /// 현재 업로드에서 진행 보고가 마지막으로 알린 단계(<see cref="FirmwareUploadStage"/> 정수, 보고 전이면 0).
    /// 취소·실패한 단계를 실제 도달 지점에 붙이기 위해 쓴다. UI 스레드뿐 아니라 업로드 스레드(진행 보고)에서도
    /// 쓰고 읽으므로 <see cref="Volatile"/> 읽기·쓰기로 다룬다.
    /// </summary>
    private int reachedStage;

    public FirmwareUploadViewModel(MainViewModel owner)
    {
        Owner = owner;
        // Subscribes to the owner for the object's lifetime; Dispose removes the handler.
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        stages =
        [
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.EnterBootloader, 1, "부트로더 진입"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.UploadImage, 2, "실행 이미지 전송"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.WriteFlash, 3, "플래시 기록"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.StartApplication, 4, "새 펌웨어 시작"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.FlashBlob, 5, "플래시 블롭 (xip.bin)"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.ParameterMetadata, 6, "파라미터 메타 (params.meta)"),
            new FirmwareUploadStageItemViewModel(FirmwareUploadStage.Done, 7, "완료"),
        ];
        Stages = stages;
    }

    public MainViewModel Owner { get; }

    [ObservableProperty]
    private bool isExpanded;

    /// <summary>로드된 펌웨어 번들. 폴더를 선택해야 채워진다.</summary>
    [NotifyCanExecuteChangedFor(nameof(StartUploadCommand))]
    [NotifyPropertyChangedFor(nameof(HasBundle))]
    [ObservableProperty]
    private FirmwareBundle? bundle;

    public bool HasBundle => Bundle is not null;

    [ObservableProperty]
    private string folderPath = string.Empty;

    [ObservableProperty]
    private string folderErrorMessage = string.Empty;

    /// <summary>
    /// Cancelling or failing the dialog leaves the current bundle and path untouched; only a
    /// non-blank pick replaces them.
    /// </summary>
    [RelayCommand]
    private async Task PickFolderAsync(CancellationToken cancellationToken)
    {
        var dialogs = Owner.FileDialogs;
        // Without a dialog service the command does nothing and shows no error.
        if (dialogs is null)
        {
            return;
        }

        FolderErrorMessage = string.Empty;
        string? picked;
        try
        {
            picked = await dialogs.PickFolderAsync("펌웨어 build 폴더 선택", cancellationToken);
        }
        catch (Exception ex)
        {
            FolderErrorMessage = "폴더 선택 실패: " + ex.Message;
            return;
        }

        // A null or whitespace result counts as the user closing the dialog.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return; // 취소 — 기존 번들 유지
        }

        FolderPath = picked;
        try
        {
            // Any load exception lands in the catch below, which clears the bundle and file list
            // so a stale bundle cannot be uploaded from a new path.
            var loaded = FirmwareBundle.LoadFromFolder(picked);
            Bundle = loaded;
            FolderErrorMessage = string.Empty;
            Files.Clear();
            Files.Add(new FirmwareFileInfoViewModel(
                "firmware.bin", "실행 이미지", loaded.Image.Length, $"{Crc32.Compute(loaded.Image):x8}"));
            Files.Add(new FirmwareFileInfoViewModel(
                "xip.bin", "플래시 블롭", loaded.FlashBlob.Length, $"{Crc32.Compute(loaded.FlashBlob):x8}"));
            Files.Add(new FirmwareFileInfoViewModel(
                "params.meta", "파라미터 메타", loaded.ParameterMetadata.Length, $"{Crc32.Compute(loaded.ParameterMetadata):x8}"));
        }
        catch (Exception ex)
        {
            Bundle = null;
            Files.Clear();
            FolderErrorMessage = ex.Message;
        }

        // Raised on both the success and failure paths, because HasBundle feeds CanStartUpload.
        NotifyUploadConditionsChanged();
    }

    /// <summary>
    /// Rebuilt on each successful load with exactly three rows, in firmware, xip, params order.
    /// </summary>
    public ObservableCollection<FirmwareFileInfoViewModel> Files { get; } = [];

    // ── 경로·포트 선택(Bundle=null이어도 항상 노출) ──

    public bool CanUseSerial => Owner.CanUseSerial;

    /// <summary>업로드 대상 기존 포트 — Connect 바의 선택과 같은 포트.</summary>
    public string TargetPort => Owner.SerialPort;

    public bool HasTargetPort => !string.IsNullOrWhiteSpace(TargetPort);

    /// <summary>업로드가 부트로더 쪽에서 시작하는가 — VM이 Core 판정(<see cref="FirmwareUploadStart"/>)을
    /// 그대로 노출한다.</summary>
    public bool StartsInBootloader => Owner.BootloaderUploadStart != FirmwareUploadStart.Application;

    /// <summary>bootloader 시작 상태 문구(Core <see cref="FirmwareUploadStart"/>). 빈 문자열이면 숨김.</summary>
    public string BootloaderStartText => Owner.BootloaderUploadStart switch
    {
        FirmwareUploadStart.BootloaderAwaitingImage =>
            TargetPort + "의 부트로더가 이미지를 기다리고 있습니다. 시작하면 곧바로 실행 이미지를 보냅니다.",
        FirmwareUploadStart.BootloaderPrompt =>
            TargetPort + "의 부트로더 프롬프트에서 시작합니다"
            + "(앱 콘솔 명령 exit·bootloader를 보내지 않습니다). 폴더를 고르고 확인한 뒤 시작하세요.",
        _ => string.Empty,
    };

    /// <summary>
    /// False while disconnected even if the owner's last known arm flag is still set.
    /// </summary>
    public bool IsArmed => Owner.IsConnected && Owner.IsArmed;

    public string ArmedWarningText =>
        IsArmed ? "FC가 시동(ARM) 상태입니다. 시동을 먼저 끄세요." : string.Empty;

    /// <summary>
    /// Also serves as the CanExecute of StartUploadCommand; the refusal reason returned by the out
    /// parameter is discarded here.
    /// </summary>
    public bool CanStartUpload =>
        FirmwareUploadPreconditions.CanStart(
            CanUseSerial, Owner.IsFirmwareUploading, Owner.IsConnected, Owner.IsArmed,
            HasBundle, HasTargetPort, IsDisarmedConfirmed, IsPropsRemovedConfirmed, out _);

    /// <summary>
    /// Each confirmation toggle re-evaluates the start command so the button enables as soon as
    /// both are ticked.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(StartUploadCommand))]
    [NotifyPropertyChangedFor(nameof(CanStartUpload))]
    [ObservableProperty]
    private bool isDisarmedConfirmed;

    [NotifyCanExecuteChangedFor(nameof(StartUploadCommand))]
    [NotifyPropertyChangedFor(nameof(CanStartUpload))]
    [ObservableProperty]
    private bool isPropsRemovedConfirmed;

    // ── 업로드 실행 ──

    public bool IsUploading => Owner.IsFirmwareUploading;

    [ObservableProperty]
    private string currentProgressMessage = string.Empty;

    [NotifyPropertyChangedFor(nameof(HasProgressFraction))]
    [ObservableProperty]
    private double progressFraction;

    public ObservableCollection<FirmwareUploadStageItemViewModel> Stages { get; }

    /// <summary>진행 비율이 보고되었는가.</summary>
    public bool HasProgressFraction => ProgressFraction > 0d;

    // ── 취소 ──

    /// <summary>현재 단계에서 안전하게 취소 가능한가 — 매 진행 보고의
    /// <see cref="FirmwareUploadProgress.CanCancel"/>로 갱신된다.</summary>
    [NotifyCanExecuteChangedFor(nameof(CancelUploadCommand))]
    [NotifyPropertyChangedFor(nameof(ShowCannotCancelWarning))]
    [ObservableProperty]
    private bool canCancel;

    /// <summary>업로드가 진행 중이고 아직 취소할 수 없다 — "이미지 전송 후 취소 불가" 경고의 표시 조건.</summary>
    public bool ShowCannotCancelWarning => IsUploading && !CanCancel;

    public string CannotCancelWarningText => "이미지를 보내기 시작해 취소할 수 없습니다 — 끝날 때까지 기다리세요";

    // ── 성공·실패 상태 구분 ──

    [ObservableProperty]
    private bool isSuccess;

    [ObservableProperty]
    private bool isFailed;

    public string SuccessMessage =>
        "업로드 끝. 새 펌웨어는 콘솔 모드로 시작했습니다. 다시 연결하면 USB 콘솔 MAVLink 모드로 바꾸고 판을 확인합니다.";

    [ObservableProperty]
    private string failureMessage = string.Empty;

    [ObservableProperty]
    private string failureRecovery = string.Empty;

    /// <summary>
    /// Runs the whole upload and turns its result into the success or failure state. Every exit
    /// path runs the finally block, which disables cancel and refreshes the start conditions.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartUpload))]
    private async Task StartUploadAsync()
    {
        var bundle = Bundle;
        // Re-checked because the command can be invoked after the conditions changed.
        if (bundle is null || !CanStartUpload)
        {
            return;
        }

        // 시작 직전 현재 시동 상태를 다시 확인한다.
        if (Owner.IsConnected && Owner.IsArmedNow)
        {
            // An armed FC found at start is reported as a failure without resetting the stage list
            // or progress.
            IsSuccess = false;
            IsFailed = true;
            FailureMessage = "FC가 시동(ARM) 상태입니다. 먼저 시동을 끄세요.";
            FailureRecovery = "시동을 끈 뒤 다시 업로드하세요.";
            return;
        }

        // Clears the previous run's outcome and stage rows before the new run starts reporting.
        IsSuccess = false;
        IsFailed = false;
        FailureMessage = string.Empty;
        FailureRecovery = string.Empty;
        ProgressFraction = 0d;
        CurrentProgressMessage = "업로드 준비 중…";
        // Cancel is allowed until a report says otherwise.
        CanCancel = true;
        foreach (var stage in stages)
        {
            stage.Reset();
        }

        uploadCancellation?.Dispose();
        uploadCancellation = new CancellationTokenSource();
        var cancellationToken = uploadCancellation.Token;
        lastProgress = null;
        // Reset before the run so a cancel or error in this run is never blamed on a stage from an
        // earlier run.
        Volatile.Write(ref reachedStage, 0);
        // StageTracker writes the reached stage immediately, while Progress delivers the report
        // through the synchronization context captured here, so the stage is known even if the UI
        // update has not run yet.
        var progress = new StageTracker(this, new Progress<FirmwareUploadProgress>(OnUploadProgress));
        try
        {
            await Owner.UploadFirmwareAsync(bundle, progress, cancellationToken);
            IsSuccess = true;
            IsFailed = false;
            CurrentProgressMessage = "업로드 완료";
            CanCancel = false;
            // The last row is the Done row; it is forced to completed in case the final report
            // never marked it.
            var complete = stages.LastOrDefault();
            if (complete is not null)
            {
                complete.IsActive = false;
                complete.IsCompleted = true;
            }
        }
        catch (FirmwareUploadException ex)
        {
            // Core가 분류한 실패 — Recovery가 단계별 후속 안내를 나른다.
            IsFailed = true;
            IsSuccess = false;
            FailureMessage = ex.Message;
            FailureRecovery = ex.Recovery;
            CurrentProgressMessage = "업로드 실패 (" + ex.Message + ")";
            // Uses the stage carried by the exception rather than the last reported one.
            MarkStageFailed(ex.Stage, ex.Message);
        }
        catch (OperationCanceledException)
        {
            IsFailed = true;
            IsSuccess = false;
            FailureMessage = "업로드를 취소했습니다.";
            // If no report arrived before cancelling, stage is null and AfterInterruption(null)
            // supplies generic guidance with no stage row marked.
            var stage = ReachedStage;
            FailureRecovery = (stage is { } s
                ? StageName(s) + " 단계에서 취소했습니다. " + FirmwareUploadRecovery.AfterInterruption(s)
                : FirmwareUploadRecovery.AfterInterruption(null));
            CurrentProgressMessage = "업로드 취소됨";
            if (stage is { } cancelled)
            {
                MarkStageFailed(cancelled, FailureMessage);
            }
        }
        catch (Exception ex)
        {
            // 포트 열기/IO 등 그 밖의 오류.
            IsFailed = true;
            IsSuccess = false;
            FailureMessage = ex.Message;
            CurrentProgressMessage = "오류: " + ex.Message;
            // A reported stage means the failure happened mid-upload, so stage-specific recovery
            // applies.
            if (ReachedStage is { } reached)
            {
                // 도달 단계는 실제 진행 보고로 받았다 — 그 단계에 실패를 붙인다.
                FailureRecovery = FirmwareUploadRecovery.AfterInterruption(reached);
                MarkStageFailed(reached, ex.Message);
            }
            else
            {
                // 진행 보고가 오기 전의 오류 — 포트·I/O 안내를 직접 둔다.
                FailureRecovery = "포트 열기 또는 I/O 오류가 발생했습니다. 포트가 올바른지, 다른 프로그램이 사용 중인지 확인하세요.";
            }
        }
        finally
        {
            // Cancel is switched off on every exit so the button cannot target a finished upload.
            CanCancel = false;
            NotifyUploadConditionsChanged();
        }
    }

    /// <summary>
    /// Enabled only while the latest progress report allows cancelling.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void CancelUpload()
    {
        // 이미지 쓰기가 시작됐으면 버튼이 꺼져(CanCancel) 도달하지 않는다.
        if (CanCancel)
        {
            // Requests cancellation only; the upload task observes the token and ends in the
            // OperationCanceledException branch.
            uploadCancellation?.Cancel();
        }
    }

    /// <summary>이 업로드에서 진행 보고가 마지막으로 알린 단계(진행 보고 전이면 null).</summary>
    private FirmwareUploadStage? ReachedStage
    {
        get
        {
            int value = Volatile.Read(in reachedStage);
            // Zero, the reset value, maps to null; any positive value is cast back to the stage it
            // was written from.
            return value > 0 ? (FirmwareUploadStage)value : null;
        }
    }

    /// <summary>
    /// Falls back to the enum name when no row matches.
    /// </summary>
    private string StageName(FirmwareUploadStage stage) =>
        stages.FirstOrDefault(s => s.Stage == stage)?.Name ?? stage.ToString();

    /// <summary>도달 단계를 기록한 뒤 이 단계를 보고한다 — ReachedStage는 항상 마지막으로 보고된 단계와
    /// 일치한다.</summary>
    private sealed class StageTracker(FirmwareUploadViewModel owner, IProgress<FirmwareUploadProgress> inner) : IProgress<FirmwareUploadProgress>
    {
        public void Report(FirmwareUploadProgress value)
        {
            // Written before forwarding, so ReachedStage is already current when the inner
            // progress posts the report elsewhere.
            Volatile.Write(ref owner.reachedStage, (int)value.Stage);
            inner.Report(value);
        }
    }

    /// <summary>IProgress 보고 도착 — 메시지·취소 가능 여부를 옮기고, 비율이 있으면 0~1로 맞춰 막대에
    /// 반영하며, 단계 목록의 진행 표시를 갱신한다.</summary>
    private void OnUploadProgress(FirmwareUploadProgress report)
    {
        lastProgress = report;
        CurrentProgressMessage = report.Message;
        CanCancel = report.CanCancel;
        // Fraction is optional; a report without it keeps the previous bar value. Values are
        // clamped, so 1.3 becomes 1 and -0.2 becomes 0, which also keeps HasProgressFraction
        // false.
        if (report.Fraction is { } fraction)
        {
            ProgressFraction = Math.Clamp(fraction, 0d, 1d);
        }

        // With the reported stage equal to 3, rows 1 and 2 become completed, row 3 becomes active
        // with the message, and rows 4 to 7 are cleared.
        var reached = (int)report.Stage;
        foreach (var stage in stages)
        {
            if (stage.StageNumber < reached)
            {
                stage.IsActive = false;
                stage.IsCompleted = true;
            }
            else if (stage.StageNumber == reached)
            {
                stage.IsActive = true;
                // The current row counts as completed only when the report is Done.
                stage.IsCompleted = report.Stage == FirmwareUploadStage.Done;
                stage.DetailText = report.Message;
            }
            else
            {
                stage.IsActive = false;
                stage.IsCompleted = false;
            }
        }
    }

    /// <summary>
    /// Marks only the first row whose stage matches; an unmatched stage changes nothing.
    /// </summary>
    private void MarkStageFailed(FirmwareUploadStage failedStage, string? reason)
    {
        foreach (var stage in stages)
        {
            if (stage.Stage == failedStage)
            {
                stage.IsActive = false;
                stage.IsFailed = true;
                stage.DetailText = reason;
                break;
            }
        }
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to the detected bootloader state also refreshes both bootloader properties.
        if (e.PropertyName is nameof(MainViewModel.BootloaderUploadStart) or nameof(MainViewModel.IsBootloaderDetected))
        {
            OnPropertyChanged(nameof(StartsInBootloader));
            OnPropertyChanged(nameof(BootloaderStartText));
        }

        // These owner properties feed the computed start, arm and upload values, so they trigger a
        // full refresh.
        if (e.PropertyName is nameof(MainViewModel.SerialPort) or nameof(MainViewModel.IsConnected)
            or nameof(MainViewModel.IsArmed) or nameof(MainViewModel.IsFirmwareUploading))
        {
            NotifyUploadConditionsChanged();
        }
    }

    /// <summary>
    /// These properties are computed from the owner and have no backing fields, so they must be
    /// raised by hand. The command's CanExecute is queried again after the change notices.
    /// </summary>
    private void NotifyUploadConditionsChanged()
    {
        OnPropertyChanged(nameof(TargetPort));
        OnPropertyChanged(nameof(HasTargetPort));
        OnPropertyChanged(nameof(BootloaderStartText));
        OnPropertyChanged(nameof(IsArmed));
        OnPropertyChanged(nameof(ArmedWarningText));
        OnPropertyChanged(nameof(IsUploading));
        OnPropertyChanged(nameof(CanStartUpload));
        OnPropertyChanged(nameof(ShowCannotCancelWarning));
        StartUploadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Call this when the view is discarded, so the owner's event no longer holds this instance
    /// alive.
    /// </summary>
    public void Dispose()
    {
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        uploadCancellation?.Dispose();
        uploadCancellation = null;
    }
}
