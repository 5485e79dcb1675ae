/*
 * Lists the flight controller's log sessions, downloads the selected one with live progress, saves
 * it to a folder the user picks, and erases all sessions after a two-step confirmation. The owning
 * view model supplies the connection, the controller client, the armed and firmware-upload flags
 * and the folder dialog, and its property changes re-run the state check. That check sets the
 * warning text and refreshes every command's CanExecute. A download that downloads but fails to
 * save is held in memory, so the user can retry with another folder without fetching it again.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Files;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Logs;

namespace Fenbetix.ViewModels.Tools;

/// <summary>
/// 블랙박스 로그 관리자. FC 플래시의 로그 세션을 목록하고 내려받아 지상국 폴더에 저장한다.
/// 목록·다운로드·지우기는 명령 프로토콜 연결에서만 동작하며, 시동 중이거나 다른 작업이 진행
/// 중이면 비활성화된다. 지우기는 모든 세션을 일괄 삭제하므로 확인을 거친다.
/// </summary>
public sealed partial class LogDownloadViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared by listing, downloading and erasing when the live armed check fails at run time.
    /// </summary>
    private const string ArmedLogMessage = "시동 중에는 로그 작업을 할 수 없습니다.";

    /// <summary>
    /// Exists only while a download runs, so the cancel command and Dispose reach it through
    /// null-conditional calls.
    /// </summary>
    private CancellationTokenSource? _downloadCancellation;
    /// <summary>
    /// Holds bytes that were downloaded but could not be written, and the id and size below keep
    /// the file name and success message correct on a later retry.
    /// </summary>
    private byte[]? _unsavedData;
    private int _unsavedId;
    private long _unsavedSize;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>목록된 로그 세션.</summary>
    public ObservableCollection<LogEntryItemViewModel> Logs { get; } = new();

    /// <summary>
    /// Each busy flag also re-runs the state check through its partial change hook, so the warning
    /// and all commands follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isListing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isDownloading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isErasing;

    [ObservableProperty]
    private bool _isEraseConfirming;

    /// <summary>
    /// Separates a list that has never been read from a list that was read and came back empty, so
    /// IsEmpty stays false before the first listing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoadedOnce;

    /// <summary>선택된 로그.</summary>
    [ObservableProperty]
    private LogEntryItemViewModel? _selectedItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuccess))]
    private string _successMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning))]
    private string _warningMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedFilePath))]
    private string _savedFilePath = string.Empty;

    [ObservableProperty]
    private double _progressFraction;

    [ObservableProperty]
    private string _progressPercentText = string.Empty;

    [ObservableProperty]
    private string _progressBytesText = string.Empty;

    [ObservableProperty]
    private string _elapsedTimeText = string.Empty;

    [ObservableProperty]
    private string _remainingTimeText = string.Empty;

    [ObservableProperty]
    private string _speedText = string.Empty;

    /// <summary>
    /// Subscribing before the first state check means owner changes from then on keep the warning
    /// and the commands current.
    /// </summary>
    public LogDownloadViewModel(MainViewModel owner)
    {
        Owner = owner;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        UpdateStateAndCanExecute();
    }

    /// <summary>앱 상태(연결·시동·펌웨어 업로드 중)를 조회한다.</summary>
    public MainViewModel Owner { get; }

    /// <summary>작업(목록·다운로드·지우기) 중이면 참.</summary>
    public bool IsBusy => IsListing || IsDownloading || IsErasing;

    /// <summary>로그 목록이 비어 있지 않으면 참.</summary>
    public bool HasLogs => Logs.Count > 0;

    /// <summary>로그 목록이 조회되어 비어 있고 작업이 없으면 참.</summary>
    public bool IsEmpty => HasLoadedOnce && Logs.Count == 0 && !IsBusy;

    /// <summary>오류 메시지가 비어 있지 않으면 참.</summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>성공 메시지가 비어 있지 않으면 참.</summary>
    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    /// <summary>경고 메시지가 비어 있지 않으면 참.</summary>
    public bool HasWarning => !string.IsNullOrEmpty(WarningMessage);

    /// <summary>저장 파일 경로가 비어 있지 않으면 참.</summary>
    public bool HasSavedFilePath => !string.IsNullOrEmpty(SavedFilePath);

    /// <summary>저장에 실패해 붙잡아 둔 데이터가 있으면 참.</summary>
    public bool HasUnsavedData => _unsavedData is not null;

    private void ReleaseUnsavedData()
    {
        // Returning early avoids raising change events and refreshing the command when nothing is
        // held.
        if (_unsavedData is null)
        {
            return;
        }

        _unsavedData = null;
        OnPropertyChanged(nameof(HasUnsavedData));
        SaveAgainCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// 내려받은 데이터를 저장한다. 저장 폴더에 쓰지 못하면 데이터를 붙잡아 둔 채 실패(false)한다
    /// — 사용자는 다른 폴더를 고른 뒤 '다시 저장'으로 이어간다. 내려받은 뒤 저장이 실패해도
    /// 데이터가 남아 있으므로 재다운로드할 필요가 없다. 성공하면 true.
    /// </summary>
    internal async Task<bool> TrySaveAsync(string folder, byte[] data, int id, long size, CancellationToken cancellationToken)
    {
        try
        {
            // The name is built from the folder, the log id and the current time, and is resolved
            // to a path that is not already taken.
            var filePath = LogFileNaming.ResolveUniqueFilePath(folder, id, DateTimeOffset.Now, null);
            await File.WriteAllBytesAsync(filePath, data, cancellationToken);
            // Drops any earlier held data only once the write has succeeded.
            ReleaseUnsavedData();
            ErrorMessage = string.Empty;
            SavedFilePath = filePath;
            SuccessMessage = $"로그 {id}번({LogTransferEstimator.FormatSizeKb(size)})을 성공적으로 저장했습니다.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors keep the data. Cancellation and other exceptions
            // propagate to the calling command.
            _unsavedData = data;
            _unsavedId = id;
            _unsavedSize = size;
            OnPropertyChanged(nameof(HasUnsavedData));
            SaveAgainCommand.NotifyCanExecuteChanged();
            ErrorMessage = $"저장 폴더에 쓸 수 없습니다({folder}): {ex.Message}. 다른 폴더를 고른 뒤 '다시 저장'을 누르세요";
            return false;
        }
    }

    public string FormatNoticeText => "형식: xfpgaFC firmware/docs/blackbox_format.md, 해석: firmware/tools/decode_log.py";

    /// <summary>
    /// Base rule for every controller command: no own or owner work running, connected with a
    /// controller client, not armed, and no firmware upload in progress.
    /// </summary>
    private bool CanListLogs =>
        !IsBusy && !Owner.IsBusy
        && Owner.IsConnected && Owner.FpgaFc is not null
        && !Owner.IsArmed && !Owner.IsFirmwareUploading;

    private bool CanDownloadLog => CanListLogs && SelectedItem is not null;

    /// <summary>
    /// Not tied to IsBusy, so the cancel button stays enabled exactly while the download runs.
    /// </summary>
    private bool CanCancelDownload => IsDownloading;

    /// <summary>
    /// The erase request and erase confirmation are mutually exclusive, so the user can confirm
    /// only after requesting.
    /// </summary>
    private bool CanRequestErase => CanListLogs && !IsEraseConfirming;

    private bool CanConfirmErase => CanListLogs && IsEraseConfirming;

    [RelayCommand(CanExecute = nameof(CanListLogs))]
    private async Task ListLogsAsync(CancellationToken cancellationToken)
    {
        // Messages are cleared only here, because erasing reuses the core listing and must keep
        // its success message.
        ClearStatusMessages();
        await ListLogsCoreAsync(cancellationToken);
    }

    private async Task ListLogsCoreAsync(CancellationToken cancellationToken)
    {
        var fc = Owner.FpgaFc;
        if (fc is null)
        {
            return;
        }

        // Re-checks the live armed state, since CanExecute may have been computed before the
        // vehicle armed.
        if (Owner.IsArmedNow)
        {
            ErrorMessage = ArmedLogMessage;
            return;
        }

        IsListing = true;
        try
        {
            var entries = await fc.ListLogsAsync(cancellationToken);

            // The old list is replaced only after a successful fetch, so a failed or cancelled
            // listing leaves it as it was.
            Logs.Clear();
            foreach (var entry in entries)
            {
                Logs.Add(new LogEntryItemViewModel(entry));
            }

            HasLoadedOnce = true;
            // Collection changes do not notify these computed properties, so they are raised by
            // hand.
            OnPropertyChanged(nameof(HasLogs));
            OnPropertyChanged(nameof(IsEmpty));
            // Selecting the first entry enables download at once. With no entries the selection
            // becomes null and download stays disabled.
            SelectedItem = Logs.FirstOrDefault();
        }
        catch (FpgaFcProtocolException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsListing = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDownloadLog))]
    private async Task DownloadLogAsync(CancellationToken cancellationToken)
    {
        // Captured before the awaits below, so a selection change during the folder dialog does
        // not change which log is downloaded.
        var selected = SelectedItem;
        var fc = Owner.FpgaFc;
        if (selected is null || fc is null)
        {
            return;
        }

        var dialogs = Owner.FileDialogs;
        if (dialogs is null)
        {
            ErrorMessage = "폴더 선택 대화상자를 사용할 수 없습니다.";
            return;
        }

        // The folder is picked before messages are cleared, so cancelling the dialog leaves the
        // previous status on screen.
        var folder = await dialogs.PickFolderAsync("로그 저장 폴더 선택", cancellationToken);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        ClearStatusMessages();

        // Checked after the dialog, because the vehicle may have armed while the dialog was open.
        if (Owner.IsArmedNow)
        {
            ErrorMessage = ArmedLogMessage;
            return;
        }

        // 새 다운로드를 시작하기 전에 붙잡아 둔 저장 실패 데이터를 비운다.
        ReleaseUnsavedData();
        IsDownloading = true;
        // 내려받기 시작 시점에 진행 표시를 0.0%로 초기화한다.
        ProgressFraction = 0;
        ProgressPercentText = "0.0%";
        ProgressBytesText = LogTransferEstimator.FormatProgressBytes(0, selected.Size);
        ElapsedTimeText = "0초";
        RemainingTimeText = "계산 중…";
        SpeedText = "0 B/s";
        // Gives the cancel command its own source. Linking it with the command token below lets
        // either one stop the download and the save.
        _downloadCancellation = new CancellationTokenSource();
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _downloadCancellation.Token);
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // Progress<T> posts each report to the context where it was constructed, so these
            // view-bound properties update on that context.
            var progress = new Progress<long>(received =>
            {
                var fraction = LogTransferEstimator.CalculateProgressFraction(received, selected.Size);
                ProgressFraction = fraction;
                ProgressPercentText = LogTransferEstimator.FormatProgressPercent(fraction);
                ProgressBytesText = LogTransferEstimator.FormatProgressBytes(received, selected.Size);
                ElapsedTimeText = LogTransferEstimator.FormatElapsedDuration(stopwatch.Elapsed);
                var remaining = LogTransferEstimator.EstimateRemainingDuration(received, selected.Size, stopwatch.Elapsed);
                RemainingTimeText = LogTransferEstimator.FormatRemainingDuration(remaining);
                var speed = LogTransferEstimator.CalculateSpeed(received, stopwatch.Elapsed);
                SpeedText = LogTransferEstimator.FormatSpeed(speed);
            });

            try
            {
                var data = await fc.DownloadLogAsync(selected.Entry, progress, linkedCts.Token);
                // The result is ignored because a failed save has already set the error message
                // and kept the data for retry.
                await TrySaveAsync(folder, data, selected.Id, selected.Size, linkedCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Reached by the cancel button, by command cancellation, or by a save interrupted
                // through the linked token.
                ErrorMessage = "다운로드를 중지했습니다.";
            }
            catch (FpgaFcProtocolException exception)
            {
                ErrorMessage = exception.Message;
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
            }
        }
        finally
        {
            // Cleared before the busy flag drops, so the cancel command never sees a disposed
            // source.
            _downloadCancellation?.Dispose();
            _downloadCancellation = null;
            IsDownloading = false;
        }
    }

    private bool CanSaveAgain => HasUnsavedData && !IsBusy;

    /// <summary>저장에 실패해 붙잡아 둔 데이터를 폴더를 다시 골라 저장한다 — 재다운로드 없음.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveAgain))]
    private async Task SaveAgainAsync(CancellationToken cancellationToken)
    {
        // A local copy keeps the data for the awaits below even if the held field is released
        // meanwhile.
        var data = _unsavedData;
        if (data is null)
        {
            return;
        }

        var dialogs = Owner.FileDialogs;
        if (dialogs is null)
        {
            ErrorMessage = "폴더 선택 대화상자를 사용할 수 없습니다.";
            return;
        }

        var folder = await dialogs.PickFolderAsync("로그 저장 폴더 선택", cancellationToken);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        ClearStatusMessages();
        // Reuses the stored id and size, so the file name and message match the original download.
        await TrySaveAsync(folder, data, _unsavedId, _unsavedSize, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanCancelDownload))]
    private void CancelDownload() => _downloadCancellation?.Cancel();

    [RelayCommand(CanExecute = nameof(CanRequestErase))]
    private void RequestErase()
    {
        ClearStatusMessages();
        IsEraseConfirming = true;
    }

    /// <summary>
    /// Has no CanExecute condition, so the pending confirmation can always be dismissed.
    /// </summary>
    [RelayCommand]
    private void CancelEraseConfirmation() => IsEraseConfirming = false;

    [RelayCommand(CanExecute = nameof(CanConfirmErase))]
    private async Task ConfirmEraseAsync(CancellationToken cancellationToken)
    {
        var fc = Owner.FpgaFc;
        if (fc is null)
        {
            return;
        }

        if (Owner.IsArmedNow)
        {
            // The pending confirmation is dropped as well, so the user must request the erase
            // again once the vehicle is disarmed.
            IsEraseConfirming = false;
            ErrorMessage = ArmedLogMessage;
            return;
        }

        ClearStatusMessages();
        IsEraseConfirming = false;

        IsErasing = true;
        try
        {
            await fc.EraseLogsAsync(cancellationToken);
            // Empties the local list right after the erase succeeds, then re-lists while IsErasing
            // is still true, which keeps all commands disabled throughout.
            Logs.Clear();
            OnPropertyChanged(nameof(HasLogs));
            SuccessMessage = "모든 로그 세션을 지웠습니다.";
            await ListLogsCoreAsync(cancellationToken);
        }
        catch (FpgaFcProtocolException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsErasing = false;
        }
    }

    /// <summary>
    /// The warning is left alone because it is derived from state, not from a finished action.
    /// </summary>
    private void ClearStatusMessages()
    {
        ErrorMessage = string.Empty;
        SuccessMessage = string.Empty;
        SavedFilePath = string.Empty;
    }

    /// <summary>
    /// The checks run in priority order and only the first match is shown. For example, a
    /// connection without a controller client gives the simulator warning, even if the vehicle is
    /// also armed.
    /// </summary>
    private void UpdateStateAndCanExecute()
    {
        if (!Owner.IsConnected || Owner.FpgaFc is null)
        {
            WarningMessage = Owner.IsConnected
                ? "시뮬레이터 모드에서는 로그를 지원하지 않습니다."
                : "FC에 연결되지 않았습니다.";
        }
        else if (Owner.IsArmed)
        {
            WarningMessage = "시동 중에는 로그를 읽을 수 없습니다.";
        }
        else if (Owner.IsFirmwareUploading)
        {
            WarningMessage = "펌웨어 업로드 중에는 로그 작업을 할 수 없습니다.";
        }
        else if (Owner.IsBusy)
        {
            WarningMessage = "다른 작업이 진행 중입니다. 끝난 뒤 시도하세요.";
        }
        else if (IsBusy)
        {
            // Downloading is checked first, then listing. While an erase re-lists, IsListing is
            // also true, so the listing text appears.
            WarningMessage = IsDownloading
                ? "로그 다운로드가 진행 중입니다."
                : IsListing
                    ? "로그 목록을 읽는 중입니다."
                    : "로그 지우기가 진행 중입니다.";
        }
        else
        {
            WarningMessage = string.Empty;
        }

        UpdateCanExecute();
    }

    private void UpdateCanExecute()
    {
        // All six commands are refreshed together because their conditions share CanListLogs and
        // the busy flags.
        ListLogsCommand.NotifyCanExecuteChanged();
        DownloadLogCommand.NotifyCanExecuteChanged();
        CancelDownloadCommand.NotifyCanExecuteChanged();
        RequestEraseCommand.NotifyCanExecuteChanged();
        ConfirmEraseCommand.NotifyCanExecuteChanged();
        SaveAgainCommand.NotifyCanExecuteChanged();
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four owner properties affect the warning or CanExecute. Other owner changes
        // are ignored.
        if (e.PropertyName is nameof(MainViewModel.IsConnected)
            or nameof(MainViewModel.IsArmed)
            or nameof(MainViewModel.IsFirmwareUploading)
            or nameof(MainViewModel.IsBusy))
        {
            UpdateStateAndCanExecute();
        }
    }

    partial void OnSelectedItemChanged(LogEntryItemViewModel? value)
    {
        // The selection changes only whether download can run, so the warning is not recomputed.
        UpdateCanExecute();
    }

    partial void OnIsListingChanged(bool value)
    {
        UpdateStateAndCanExecute();
    }

    partial void OnIsDownloadingChanged(bool value)
    {
        UpdateStateAndCanExecute();
    }

    partial void OnIsErasingChanged(bool value)
    {
        UpdateStateAndCanExecute();
    }

    partial void OnIsEraseConfirmingChanged(bool value)
    {
        UpdateStateAndCanExecute();
    }

    public void Dispose()
    {
        // Unsubscribing stops the owner from calling back into this instance, and cancelling stops
        // a running download.
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        _unsavedData = null;
        _downloadCancellation?.Cancel();
        _downloadCancellation?.Dispose();
        _downloadCancellation = null;
    }
}
