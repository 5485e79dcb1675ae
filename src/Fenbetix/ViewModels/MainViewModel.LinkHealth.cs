/*
 * Handles several parts of the main view model: serial firmware upload, link-health display,
 * reconnect wake-ups, the background serial-port watch, link-silence checks, parameter edit
 * commands and the parameter tree. A firmware upload first stops reconnecting and the port watch
 * and disconnects, then opens its own serial link, and restarts the watch when it finishes. The
 * port watch loop scans for ports while disconnected. While connected it checks that the port
 * saved by ResetLinkWatch is still listed, and if not it hands over to HandleLinkLostAsync.
 * Reconnect delays share the _reconnectWake source, so a resume can cut a pending delay short.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core;
using Fenbetix.Core.Firmware;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;

namespace Fenbetix.ViewModels;

/// <summary>앱의 최상위 상태 — 화면은 전부 여기 바인딩합니다.</summary>
public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rejects a second concurrent upload, devices without serial support and a blank port name.
    /// IsFirmwareUploading is set before any await, so IsLinkWatchPaused,
    /// RequestReconnectAfterResume and CheckConnectedPortAsync all back off for the whole upload.
    /// </summary>
    public async Task UploadFirmwareAsync(FirmwareBundle bundle, IProgress<FirmwareUploadProgress> progress, CancellationToken cancellationToken)
    {
        if (IsFirmwareUploading) throw new InvalidOperationException("이미 펌웨어 업로드가 진행 중입니다.");
        if (!CanUseSerial) throw new InvalidOperationException("이 기기에서는 직렬 포트를 쓸 수 없습니다.");
        var port = SerialPort;
        if (string.IsNullOrWhiteSpace(port)) throw new InvalidOperationException("대상 직렬 포트가 없습니다.");
        IsFirmwareUploading = true;
        var start = BootloaderUploadStart;
        // Stays null when the failure is not a FirmwareUploadException, for example cancellation
        // or a failed open, so AfterBootloaderUpload then receives no stage.
        FirmwareUploadStage? reached = null;
        try
        {
            // Reconnect and the port watch are stopped before disconnecting, so neither reopens or
            // probes the port while the uploader holds it.
            await CancelReconnectAsync().ConfigureAwait(true);
            await StopPortWatchAsync().ConfigureAwait(true);
            if (IsConnected)
                await DisconnectNowAsync().ConfigureAwait(true);
            // Opens a separate link at 115200 baud. It is declared inside the try block, so it is
            // disposed before the catch and finally blocks run, and the port is already released
            // when the watch restarts.
            await using var link = await _linkFactory.OpenAsync(new LinkEndpoint(LinkKind.Serial, port, 115200, port), cancellationToken).ConfigureAwait(true);
            await new FirmwareUploader(link).UploadAsync(bundle, progress, start, cancellationToken).ConfigureAwait(true);
            reached = FirmwareUploadStage.Done;
        }
        catch (FirmwareUploadException failure)
        {
            // Records how far the upload got before rethrowing the original exception unchanged.
            reached = failure.Stage;
            throw;
        }
        finally
        {
            // The flag is cleared last, so the link watch stays paused until the bootloader
            // follow-up has run and the port watch is running again.
            AfterBootloaderUpload(reached);
            StartPortWatch();
            IsFirmwareUploading = false;
        }
    }

    [RelayCommand]
    private void DismissAlert() => AlertText = "";

    [RelayCommand]
    private void ClearGcsNotices() => GcsNotices.Clear();

    /// <summary>
    /// 실시간 텔레메트리 탭. 탭을 열면 캐치업이 그동안 쌓인 값을 한 번에 반영합니다.
    /// </summary>
    public LazyView TelemetryTabView => _telemetryTabView ??= new LazyView(CatchUpTelemetryTab);

    /// <summary>
    /// 각 탭 화면의 추적을 켭니다.
    /// </summary>
    public void BeginViewTabTracking()
    {
        // Reading TelemetryTabView here creates it on first use, with CatchUpTelemetryTab as its
        // catch-up callback.
        TelemetryTabView.BeginTracking();
        Overview.TabView.BeginTracking();
        Setup.TabView.BeginTracking();
        RadioCalibration.TabView.BeginTracking();
        Outputs.TabView.BeginTracking();
    }

    /// <summary>
    /// Called when the telemetry tab opens. It redraws every row and the IMU comparison at once, so
    /// values that arrived while the tab was hidden show up together.
    /// </summary>
    private void CatchUpTelemetryTab()
    {
        foreach (var row in Telemetry)
        {
            row.RefreshDisplay();
        }
        ImuComparison.RefreshNow();
    }

    /// <summary>
    /// With CurrentLinkHealth null (after ResetLinkHealth), all three flags are false and
    /// LinkHealthLabel falls to the empty default.
    /// </summary>
    public bool IsLinkHealthGood => CurrentLinkHealth == LinkHealthState.Good;
    public bool IsLinkHealthWarning => CurrentLinkHealth == LinkHealthState.Warning;
    public bool IsLinkHealthLost => CurrentLinkHealth == LinkHealthState.Lost;
    public string LinkHealthLabel => CurrentLinkHealth switch
    {
        LinkHealthState.Good => "좋음",
        LinkHealthState.Warning => "경고",
        LinkHealthState.Lost => "끊김",
        _ => ""
    };
    /// <summary>
    /// Built once for the type and shared by every instance.
    /// </summary>
    public static string LinkHealthToolTip { get; } = BuildLinkHealthToolTip();

    internal void ResetLinkHealth()
    {
        _linkHealth.Reset();
        CurrentLinkHealth = null;
        LinkHealthDetail = "";
    }

    /// <summary>
    /// The counters are passed as running totals. _linkHealth derives heartbeat age, frame rate and
    /// recent drop rate from them and keeps its own history between calls.
    /// </summary>
    internal void UpdateLinkHealth(DateTimeOffset now, DateTimeOffset? lastHeartbeat, long acceptedFrames, long droppedFrames)
    {
        var snapshot = _linkHealth.Update(now, lastHeartbeat, acceptedFrames, droppedFrames);
        CurrentLinkHealth = snapshot.State;
        LinkHealthDetail = FormatLinkHealthDetail(snapshot);
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal point is always '.'. Example: age 1.24 s, 49.6
    /// fps and 2.36 % drops give "HB 1.2s · 50 fps · 폐기 2.4%". A negative age shows as "0.0s", and
    /// any missing value shows as "-".
    /// </summary>
    public static string FormatLinkHealthDetail(LinkHealthSnapshot snapshot)
    {
        var heartbeat = snapshot.HeartbeatAge is { } age
            ? $"{Math.Max(0, age.TotalSeconds).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}s"
            : "-";
        var framesPerSecond = snapshot.FramesPerSecond is { } fps
            ? fps.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : "-";
        var dropPercent = snapshot.RecentDropPercent is { } drops
            ? $"{drops.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}%"
            : "-";
        return $"HB {heartbeat} · {framesPerSecond} fps · 폐기 {dropPercent}";
    }

    /// <summary>
    /// During a reconnect, this resets the attempt counter and wakes the pending delay, so the next
    /// try starts at once with the first back-off. Otherwise only a connected, non-UDP link whose
    /// watch is not paused is declared dead, and the loss handling runs without being awaited.
    /// </summary>
    public void RequestReconnectAfterResume(string reason)
    {
        if (IsDisposed || Mode == ConnectionMode.Simulator || IsFirmwareUploading) return;
        if (IsReconnecting)
        {
            _reconnectAttempt = 0;
            WakeReconnect();
            return;
        }
        if (!IsConnected || _link is null or UdpLink || IsLinkWatchPaused) return;
        _ = HandleLinkLostAsync(reason, linkPresumedDead: true);
    }

    /// <summary>
    /// TrySetResult makes repeated wakes harmless, and with no pending delay the field is null and
    /// nothing happens.
    /// </summary>
    private void WakeReconnect() => _reconnectWake?.TrySetResult();

    /// <summary>
    /// Returns when the delay ends or WakeReconnect fires, whichever comes first. Task.WhenAny does
    /// not throw for a cancelled delay, hence the explicit token check.
    /// RunContinuationsAsynchronously keeps the reconnect loop from resuming inside the caller of
    /// WakeReconnect.
    /// </summary>
    private async Task DelayBeforeReconnectAsync(TimeSpan delay, CancellationToken token)
    {
        var wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _reconnectWake = wake;
        try
        {
            await Task.WhenAny(Task.Delay(delay, token), wake.Task).ConfigureAwait(true);
            token.ThrowIfCancellationRequested();
        }
        finally
        {
            // Clears the field only if it still holds this delay's source, so a newer delay's wake
            // is not lost.
            if (ReferenceEquals(_reconnectWake, wake)) _reconnectWake = null;
        }
    }

    /// <summary>
    /// Records which serial port and device the current connection uses, for
    /// CheckConnectedPortAsync to follow. The name match ignores case. If the port is not in
    /// DiscoveredPorts, _connectedPortSeen is false and the disappearance check is skipped for this
    /// connection.
    /// </summary>
    private void ResetLinkWatch(bool reconnecting)
    {
        _silenceWatchdog.Reset(DateTimeOffset.UtcNow, reconnecting);
        if (Mode == ConnectionMode.Serial)
        {
            var connected = DiscoveredPorts.FirstOrDefault(p => string.Equals(p.Name, SerialPort, StringComparison.OrdinalIgnoreCase));
            _connectedSerialPort = SerialPort;
            _connectedPortSeen = connected is not null;
            _connectedDeviceSerial = connected?.DeviceSerial;
            _connectedPortRole = connected?.Role ?? SerialPortRole.Unknown;
        }
        else
        {
            _connectedSerialPort = "";
            _connectedPortSeen = false;
            _connectedDeviceSerial = null;
            _connectedPortRole = SerialPortRole.Unknown;
        }
    }

    /// <summary>
    /// Any of these busy states suppresses silence detection and resume-triggered reconnects,
    /// because the link may legitimately go quiet during them.
    /// </summary>
    private bool IsLinkWatchPaused => IsBusy || IsFirmwareUploading
        || IsBootloaderDetected
        || (_bootloaderDetector?.IsDetected ?? false)
        || Tools.LogDownload.IsBusy;

    /// <summary>
    /// Returns a loss reason, or null while the link is still considered alive or the watchdog does
    /// not apply to this link type or mode.
    /// </summary>
    private string? CheckLinkSilence(FpgaFcProtocol fc, DateTimeOffset now)
    {
        if (!LinkSilenceWatchdog.Applies(_link is UdpLink, Mode == ConnectionMode.Simulator) || _link is null)
            return null;
        // A MAVLink-only serial port gets the longer SlowLinkSilenceTimeout.
        var silenceTimeout = IsMavlinkOnlySerialPort() ? SlowLinkSilenceTimeout : LinkSilenceTimeout;
        var silence = TimeSpan.Zero;
        if (!_silenceWatchdog.IsSilent(now, fc.RawBytesReceived, silenceTimeout, IsLinkWatchPaused, out silence))
            return null;
        return LinkSilenceWatchdog.Reason(silence);
    }

    /// <summary>
    /// Discovery runs off the UI thread. Any discovery error other than cancellation just skips
    /// this round.
    /// </summary>
    private async Task CheckConnectedPortAsync(CancellationToken cancellationToken)
    {
        if (!_connectedPortSeen) return;
        IReadOnlyList<LinkEndpoint> current;
        try
        {
            current = await _linkFactory.DiscoverAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException) { return; }
        // State is checked again on the UI thread, because the connection may have changed while
        // discovery was running.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!IsConnected || IsReconnecting || IsDisposed || Mode != ConnectionMode.Serial || _link is null || IsFirmwareUploading) return;
            var port = _connectedSerialPort;
            if (SerialDeviceFollow.IsGone(port, _connectedDeviceSerial, _connectedPortSeen, current))
                _ = HandleLinkLostAsync($"{port} 포트가 목록에서 사라졌습니다", linkPresumedDead: true);
        });
    }

    /// <summary>
    /// Uses the device serial and role saved for reconnecting, not the _connected* fields, to pick
    /// a port among those currently discovered.
    /// </summary>
    private string? ChooseReconnectPort(string port) => SerialDeviceFollow.Choose(port, _reconnectDeviceSerial, _reconnectPortRole,
        DiscoveredPorts.Select(p => (p.Name, p.DeviceSerial, p.Role)));

    /// <summary>
    /// Shows a notice only when metadata has details and both hashes are known but differ. For
    /// example, table 0x0000ABCD against firmware table 0x0000ABCE produces the warning, and equal
    /// hashes produce "".
    /// </summary>
    private void UpdateParameterDetailsNotice(uint? fcHash)
    {
        ParameterDetailsNotice = _metadata.HasDetails && fcHash is { } actual && _metadata.DeclaredHash is { } table && actual != table
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"파라미터 설명은 표 0x{table:X8}{(_metadata.Firmware is { } fw ? $"(FW {fw})" : "")} 기준이라 이 펌웨어(표 0x{actual:X8})와 맞지 않을 수 있습니다. 이름이 같은 것만 보입니다.")
            : "";
    }

    /// <summary>
    /// A blank name returns silently, while an unknown name reports through ProgressText.
    /// </summary>
    [RelayCommand]
    private void ShowParameter(string name)
    {
        ParameterRowViewModel? row = null;
        if (!string.IsNullOrWhiteSpace(name)) row = FindParameter(name);
        if (row is null)
        {
            if (!string.IsNullOrWhiteSpace(name)) ProgressText = name + "은 FC 목록에 없습니다.";
            return;
        }
        // If the row is hidden by the filter, the differences-only view or the tree selection, all
        // three are reset and the filter is applied again, so the row is visible before it is
        // selected.
        if (!Parameters.Contains(row))
        {
            ParameterFilter = string.Empty;
            ShowDifferencesOnly = false;
            SelectedParameterNode = ParameterTreeRoots.FirstOrDefault();
            ApplyParameterFilter();
        }
        SelectedParameter = row;
    }

    /// <summary>
    /// The caller's count progress and a byte progress feed the same sink. Byte updates arriving
    /// after IsParameterReading turns false are ignored, so a late FTP report cannot overwrite a
    /// finished status.
    /// </summary>
    private IProgress<(int Received, int Total)> CreateParameterReadProgress(IProgress<(int Received, int Total)> counts) =>
        new ParameterReadProgressSink(counts, new Progress<(int Received, int Total)>(p =>
        {
            if (!IsParameterReading) return;
            IsParameterReadInBytes = true;
            ParameterReadReceived = p.Received;
            ParameterReadTotal = p.Total;
            ProgressText = $"파라미터 빠르게 읽는 중(FTP) {p.Received}/{p.Total} 바이트";
        }));

    /// <summary>
    /// Returns a suffix for the status text. It is empty unless the read used FTP, and an FTP
    /// fallback is also logged as a notice.
    /// </summary>
    private string NoteParameterReadMethod(IReadOnlyList<Fenbetix.Abstractions.Parameters.ParameterReading> readings)
    {
        if (readings is not Fenbetix.Abstractions.Parameters.ParameterReadResult result) return "";
        if (result.FtpFallbackReason is { } reason) AddGcsNotice($"파라미터 빠른 읽기(FTP) 실패 — {reason}. 기존 방법(PARAM_REQUEST_LIST)으로 읽었습니다.");
        return result.Method == Fenbetix.Abstractions.Parameters.ParameterReadMethod.Ftp ? " (FTP)" : "";
    }

    /// <summary>
    /// The timestamp is taken at the call, so a notice posted from another thread keeps the time it
    /// was raised. AddOrMerge may merge it with an existing notice.
    /// </summary>
    private void AddGcsNotice(string text)
    {
        var now = DateTimeOffset.Now;
        if (Dispatcher.UIThread.CheckAccess())
            GcsNoticeLog.AddOrMerge(GcsNotices, text, now);
        else
            Dispatcher.UIThread.Post(() => GcsNoticeLog.AddOrMerge(GcsNotices, text, now));
    }

    /// <summary>
    /// Both properties scan every parameter on each read. NotifyPendingEdits raises their change
    /// events.
    /// </summary>
    public int PendingEditCount => _allParameters.Count(r => r.IsModified);
    public bool HasPendingEdits => _allParameters.Any(r => r.IsModified);

    private static bool IsDifferent(ParameterRowViewModel row) =>
        row.IsModified || row.DiffersFromFile || row.DiffersFromOriginal || row.HasParseError;

    private bool CanApplyFile => _allParameters.Any(r => r.DiffersFromFile);

    /// <summary>
    /// FC와 다른 파일 값을 편집란에 채웁니다(FC는 건드리지 않음 — 반드시 검토 후 쓰기).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyFile))]
    private void ApplyFile()
    {
        // Counts only rows where ApplyFileValueToEdit reports a change. Nothing is sent to the FC.
        var applied = 0;
        foreach (var row in _allParameters.Where(r => r.DiffersFromFile))
        {
            if (row.ApplyFileValueToEdit()) applied++;
        }
        ShowDifferencesOnly = true;   // 채운 행이 바로 보이도록
        ApplyParameterFilter();
        NotifyPendingEdits();
        ProgressText = applied == 0
            ? "편집란으로 옮길 파일 값이 없습니다(같거나 보정값입니다)."
            : $"파일 값 {applied}개를 편집란에 채웠습니다. 아직 FC에 보내지 않았습니다 — '바뀐 값 모두 쓰기'를 누르세요.";
    }

    /// <summary>
    /// FC에 알려진 기본값이 있는 모든 편집 가능 행을 기본값으로 채웁니다(보내지는 않음).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWriteAllModified))]
    private void ResetAllToDefaults()
    {
        // Skips rows that are read-only, have no known default, or are already at their default.
        var count = 0;
        foreach (var row in _allParameters.Where(r => r.IsEditable && r.Descriptor.Default is not null
            && !r.IsAtDefault))
        {
            row.ResetEditToDefault();
            count++;
        }
        ShowDifferencesOnly = true;   // 채운 행이 바로 보이도록
        ApplyParameterFilter();
        NotifyPendingEdits();
        ProgressText = count == 0
            ? "모든 값이 이미 기본값입니다."
            : $"{count}개를 기본값으로 채웠습니다. 아직 FC에 보내지 않았습니다 — 확인 후 '바뀐 값 모두 쓰기'를 누르세요.";
    }

    private bool CanWriteSelected => SelectedParameter is { IsEditable: true } && IsConnected && !IsBusy;

    /// <summary>선택한 파라미터를 FC에 씁니다.</summary>
    [RelayCommand(CanExecute = nameof(CanWriteSelected))]
    private Task WriteSelectedAsync()
    {
        var row = SelectedParameter;
        // Checked again because the selection can change between CanExecute and the call.
        if (row is null) return Task.CompletedTask;
        return WriteParameterAsync(row);
    }

    private bool CanRevertSelected => SelectedParameter is { IsEditable: true };

    /// <summary>선택한 파라미터의 편집값을 원래 값으로 되돌립니다.</summary>
    [RelayCommand(CanExecute = nameof(CanRevertSelected))]
    private void RevertSelected()
    {
        SelectedParameter?.ResetEditToOriginal();
        NotifyPendingEdits();
    }

    private void NotifyPendingEdits()
    {
        OnPropertyChanged(nameof(PendingEditCount));
        OnPropertyChanged(nameof(HasPendingEdits));
        // The write-all command's enabled state depends on pending edits, so it is refreshed
        // together with the counters.
        WriteAllModifiedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>트리를 현재 파라미터 목록에서 다시 만듭니다.</summary>
    private void RebuildParameterTree()
    {
        // 같은 카탈로그를 다시 읽어도 선택한 노드를 잃지 않습니다.
        var keptPath = SelectedParameterNode?.Node.Path;
        // The tree is rebuilt from all parameters, not just the filtered ones, so the selected
        // path can still be found.
        var names = _allParameters.Select(r => r.Name).ToArray();
        var root = new ParameterTreeNodeViewModel(ParameterTree.Build(names), names.Length);
        ParameterTreeRoots.Clear();
        // An empty catalog leaves no root and no selection, so InSelectedTreeNode then accepts
        // every name.
        if (names.Length == 0)
        {
            SelectedParameterNode = null;
            return;
        }
        ParameterTreeRoots.Add(root);
        // Reselects the kept path and expands down to it. If that path no longer exists, the
        // whole-tree root is selected.
        var restored = string.IsNullOrEmpty(keptPath) ? null : root.Find(keptPath);
        if (restored is not null) root.ExpandTo(restored);
        SelectedParameterNode = restored ?? root;
    }

    /// <summary>
    /// With no node selected, every parameter counts as inside.
    /// </summary>
    private bool InSelectedTreeNode(string name) => SelectedParameterNode?.Contains(name) ?? true;

    /// <summary>콤보박스의 흔한 전송 속도 — 편집 가능(다른 값 직접 입력).</summary>
    public static IReadOnlyList<string> CommonBaudRates { get; } = ["9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600"];

    /// <summary>
    /// The loop runs on the thread pool. Task.Run gets CancellationToken.None so the loop always
    /// starts and handles cancellation itself.
    /// </summary>
    private void StartPortWatch()
    {
        if (!CanUseSerial || IsDisposed) return;
        _portWatchCancellation = new CancellationTokenSource();
        var token = _portWatchCancellation.Token;
        _portWatch = Task.Run(() => WatchPortsAsync(token), CancellationToken.None);
    }

    /// <summary>
    /// Cancels the loop, waits for it to finish, then disposes and clears both fields so
    /// StartPortWatch can start a fresh loop.
    /// </summary>
    private async Task StopPortWatchAsync()
    {
        if (_portWatchCancellation is not null)
            await _portWatchCancellation.CancelAsync().ConfigureAwait(true);
        if (_portWatch is not null)
        {
            try { await _portWatch.ConfigureAwait(true); }
            catch (OperationCanceledException) { }
        }
        _portWatchCancellation?.Dispose();
        _portWatchCancellation = null;
        _portWatch = null;
    }

    /// <summary>
    /// Outside serial mode each round only waits PortScanInterval. Cancellation ends the loop
    /// quietly, including during the delay.
    /// </summary>
    private async Task WatchPortsAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (Mode == ConnectionMode.Serial && !IsConnected)
                    await ScanPortsAsync(cancellationToken).ConfigureAwait(true);
                else if (Mode == ConnectionMode.Serial && IsConnected)
                    await CheckConnectedPortAsync(cancellationToken).ConfigureAwait(true);
                await Task.Delay(PortScanInterval, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }
    }
}
