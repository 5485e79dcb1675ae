/*
 * Keeps several connection-bound parts of the main view model in step with the link: it saves the
 * last connection and serial device history to settings, and it lets the SITL drawer connect or
 * disconnect through the same ConnectCommand the user uses. Once InitializeStatusText has
 * subscribed its handlers, each change of IsConnected to true clears the status-text log and
 * warning banner and starts a background pump from the FpgaFcProtocol; a change to false cancels
 * that pump. Arriving telemetry times out the warning banner. Other members hold the telemetry
 * recorder, the set of names written but not saved to flash (which drives the disconnect and close
 * prompts), parameter-read progress text, app update download and apply, and link hints that only
 * act while still connected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Abstractions.Updates;
using Fenbetix.Core;
using Fenbetix.Core.Firmware;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels.Sitl;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// 이번 연결을 설정에 남긴다 — TCP·UDP 는 호스트·포트, 시리얼은 포트와 그 보레이트.
    /// 시리얼 연결이면 고른 포트와 장치 이력도 함께 갱신한다.
    /// </summary>
    private void RememberConnection()
    {
        // Only a serial connection with a non-blank port updates the preferred port and device
        // history; TCP and UDP skip this block but still write LastConnection below.
        if (Mode == ConnectionMode.Serial && !string.IsNullOrWhiteSpace(SerialPort))
        {
            _preferredSerialPort = SerialPort;
            // Looks up the discovered port by case-insensitive name to get its device serial; if
            // the port is not in DiscoveredPorts, the serial is null and that null goes to KeyOf.
            var serial = DiscoveredPorts.FirstOrDefault(
                p => string.Equals(p.Name, SerialPort, StringComparison.OrdinalIgnoreCase))?.DeviceSerial;
            _serialDeviceHistory = SerialDeviceHistory.Remember(_serialDeviceHistory, SerialDeviceHistory.KeyOf(SerialPort, serial));
        }

        // The Update lambda reads this local snapshot rather than the field; if _settings is null
        // nothing is persisted, yet the in-memory history above has already changed.
        var history = _serialDeviceHistory;
        // Every field is written whatever the mode, so a serial connection still stores the
        // current TcpHost, TcpPort and UdpPort values alongside its port and baud rate.
        _settings?.Update(s => s with
        {
            LastConnection = new LastConnection(
                Mode.ToString(),
                TcpHost,
                TcpPort,
                SerialPort,
                SerialBaudRate,
                UdpPort),
            SerialDeviceHistory = history,
        });
    }

    // SITL 드로어 모델. 쓸 수 없으면 null 이다.
    public SitlViewModel? Sitl { get; }
    public bool IsSitlAvailable => Sitl is not null;

    /// <summary>요청한 곳으로 이미 연결돼 있는가. 같은 곳 재클릭을 멱등으로 받아들이는 판단.</summary>
    private bool IsTargeting(string host, int port) =>
        Mode == ConnectionMode.Tcp
        && string.Equals(TcpHost.Trim(), host, StringComparison.OrdinalIgnoreCase)
        && TcpPort.Trim() == port.ToString(CultureInfo.InvariantCulture);

    /// <summary>SITL 드로어가 지정한 대상으로 TCP 연결한다 — 일반 연결과 같은 흐름을 탄다.
    /// <b>이미 같은 곳으로 연결돼 있으면 성공</b> — 재연결은 실패시키지 않고 멱등으로 받아들인다.
    /// 실패 시 사유를 돌려준다.</summary>
    internal async Task<string?> ConnectToSitlAsync(string host, int port)
    {
        // 이미 연결된 세션이 있으면 같은 대상일 때만 성공으로 본다. TCP 가 아닌 세션이나 다른 호스트/포트면
        // 성공으로 보고하지 않는다.
        if (IsConnected || IsReconnecting)
            return IsTargeting(host, port) ? null : "다른 연결이 열려 있습니다. 끊은 뒤 연결하세요.";

        // Checking CanExecute before touching Mode, TcpHost and TcpPort means a refused attempt
        // leaves the connection form as the user had it.
        if (!ConnectCommand.CanExecute(null))
            return "지금은 연결할 수 없습니다.";
        // Filling the form and then running ConnectCommand sends the SITL connection down the
        // normal connect path, so afterwards the form shows the SITL target.
        Mode = ConnectionMode.Tcp;
        TcpHost = host;
        TcpPort = port.ToString(CultureInfo.InvariantCulture);
        await ConnectCommand.ExecuteAsync(null);
        // Success is read from IsConnected after the command finishes; on failure the caller gets
        // AlertText if the connect path set one, otherwise a generic message, e.g. an empty
        // AlertText yields "연결하지 못했습니다.".
        return IsConnected ? null : string.IsNullOrEmpty(AlertText) ? "연결하지 못했습니다." : AlertText;
    }

    /// <summary>SITL 드로어가 자기 대상으로 연결된 세션만 끊게 한다 — 다른 대상의 연결은 건드리지 않는다.</summary>
    internal async Task DisconnectFromSitlAsync(string host, int port)
    {
        // Disconnects only when the open TCP target matches: host compared case-insensitively with
        // the trimmed TcpHost, port as an invariant string against the trimmed TcpPort, so
        // ("LOCALHOST", 5760) matches host "localhost" port "5760" but 5761 does not.
        if ((IsConnected || IsReconnecting) && IsTargeting(host, port) && !IsDisposed)
        {
            await DisconnectNowAsync();
        }
    }

    /// <summary>경고 배너 색. 심각도는 숫자가 낮을수록 심각하다 — 3(Error) 이하는 경고용 붉은 색,
    /// 그보다 가벼우면 보통 색.</summary>
    public IBrush LatestWarningBrush => LatestWarningSeverity > 3 ? NormalWarningBrush : CriticalWarningBrush;

    // 상태 텍스트는 FC 에 연결돼 있는 동안에만 펌프한다 — 연결될 때 로그를 비우고 새로 시작하고,
    // 끊기면 펌프를 멈춘다.
    internal void InitializeStatusText()
    {
        // The flag keeps the two handlers from being subscribed twice, which would run every
        // connect and disconnect step twice.
        if (_statusTextInitialized) return;
        _statusTextInitialized = true;
        PropertyChanged += OnStatusTextPropertyChanged;
        TelemetryApplied += OnStatusTextTelemetryApplied;
    }

    private void OnStatusTextPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsConnected changes matter; every other property change is ignored.
        if (e.PropertyName != nameof(IsConnected)) return;
        if (IsConnected) OnConnectedStatusText();
        else OnDisconnectedStatusText();
    }

    /// <summary>
    /// Each new connection starts from an empty log and no banner or PreArm item, and any leftover
    /// token source from an earlier session is cancelled and disposed before a new one replaces it.
    /// </summary>
    private void OnConnectedStatusText()
    {
        StatusTextLogs.Clear();
        LatestWarningText = string.Empty;
        LatestPreArm = null;
        _latestWarningAt = null;
        _statusTextCancellation?.Cancel();
        _statusTextCancellation?.Dispose();
        _statusTextCancellation = new CancellationTokenSource();
        // The pump starts only for an FpgaFcProtocol; any other protocol still gets the cleared
        // log but receives no status texts.
        if (_protocol is FpgaFcProtocol fc)
        {
            var token = _statusTextCancellation.Token;
            // CancellationToken.None lets the task always start; stopping happens inside the pump
            // through the session token.
            _statusTextPump = Task.Run(() => PumpStatusTextsAsync(fc, token), CancellationToken.None);
        }
    }

    private void OnDisconnectedStatusText()
    {
        // Cancel comes before Dispose so the running pump sees the cancellation; the pump task is
        // not awaited, only its reference is dropped.
        _statusTextCancellation?.Cancel();
        _statusTextCancellation?.Dispose();
        _statusTextCancellation = null;
        _statusTextPump = null;
    }

    private async Task PumpStatusTextsAsync(FpgaFcProtocol fc, CancellationToken cancellationToken)
    {
        // Cancellation from a disconnect or reconnect ends the pump quietly.
        try
        {
            // Each item is applied on the UI thread and awaited, so items reach the log in arrival
            // order, one at a time.
            await foreach (var statusText in fc.ReadStatusTextsAsync(cancellationToken))
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ApplyStatusText(statusText));
        }
        catch (OperationCanceledException) { }
    }

    internal void ApplyStatusText(FcStatusText item)
    {
        // The merger either appends the item or merges it into an existing entry, keeping the log
        // within DefaultMaxCapacity.
        FcStatusTextMerger.AppendOrMerge(StatusTextLogs, item, FcStatusTextMerger.DefaultMaxCapacity);
        // The prefix match is ordinal and case-sensitive: "PreArm: ..." becomes LatestPreArm,
        // "prearm: ..." does not.
        if (item.Text.StartsWith("PreArm:", StringComparison.Ordinal))
            LatestPreArm = item;
        if (item.IsWarningOrWorse)
        {
            // The item's own receive time starts the banner timeout, which is later measured
            // against telemetry sample times rather than the wall clock.
            _latestWarningAt = item.ReceivedAt;
            // 경고 이상은 상단 배너에 보인다. 10초가 지나면 `LatestWarningText`를 비워 배너를 내린다.
            LatestWarningSeverity = item.Severity;
            LatestWarningText = item.Text;
        }
    }

    private void OnStatusTextTelemetryApplied(TelemetrySample sample)
    {
        // Telemetry arrivals drive the banner timeout, so the banner stays up while no telemetry
        // comes in. Example: a warning received at t=0 s is still shown on a sample at t=9.9 s and
        // cleared on a sample at t=10 s.
        if (_latestWarningAt is not { } at) return;
        if (!string.IsNullOrEmpty(LatestWarningText) && sample.ReceivedAt - at >= TimeSpan.FromSeconds(10))
        {
            _latestWarningAt = null;
            LatestWarningText = string.Empty;
        }
    }

    /// <summary>
    /// Clears only the log; the warning banner and LatestPreArm stay as they are.
    /// </summary>
    public void ClearStatusTextLogs() => StatusTextLogs.Clear();

    // ──── 텔레메트리 기록 ───────────────────────────

    public int TelemetryRecordedCount => _telemetryRecorder.Count;

    /// <summary>기록하는 중이 아닐 때만 켤 수 있다.</summary>
    private bool CanStartTelemetryRecording => !IsTelemetryRecording;

    /// <summary>기록하는 중일 때만 끌 수 있다.</summary>
    private bool CanStopTelemetryRecording => IsTelemetryRecording;

    /// <summary>멈춘 상태에서 기록이 한 줄이라도 있고 파일 대화창을 쓸 수 있을 때만 저장한다.</summary>
    private bool CanSaveTelemetryRecording => !IsTelemetryRecording && _telemetryRecorder.Count > 0 && FileDialogs is not null;

    [RelayCommand(CanExecute = nameof(CanStartTelemetryRecording))]
    private void StartTelemetryRecording()
    {
        // 저장하지 않은 기록이 남아 있으면 첫 클릭은 안내만 하고 켜지 않는다 — 한 번 더 누르면
        // 그 기록을 버리고 새로 시작한다. 이미 저장한 분량은 버려도 되는 것으로 본다.
        var count = _telemetryRecorder.Count;
        // Two-click guard: with 500 samples recorded and 200 saved, the first click only arms the
        // prompt and returns; the second click starts over. If everything recorded is saved (500
        // and 500), the recording starts on the first click.
        if (!_telemetryDiscardArmed && count > _telemetrySavedCount)
        {
            _telemetryDiscardArmed = true;
            TelemetryRecordingText = string.Create(CultureInfo.InvariantCulture,
                $"저장하지 않은 기록 {count:N0}개 — 한 번 더 누르면 버리고 새로 시작합니다");
            return;
        }

        // The saved tally describes the recording being replaced, so it returns to zero with the
        // new start.
        _telemetryDiscardArmed = false;
        _telemetrySavedCount = 0;
        _telemetryRecorder.Start(DateTimeOffset.Now);
        IsTelemetryRecording = true;
        RefreshTelemetryRecordingStatus();
    }

    [RelayCommand(CanExecute = nameof(CanStopTelemetryRecording))]
    private void StopTelemetryRecording()
    {
        // Stopping also disarms the discard prompt so a pending second click does not carry over.
        _telemetryRecorder.Stop(DateTimeOffset.Now);
        _telemetryDiscardArmed = false;
        IsTelemetryRecording = false;
        RefreshTelemetryRecordingStatus();
    }

    [RelayCommand(CanExecute = nameof(CanSaveTelemetryRecording))]
    private Task SaveTelemetryRecordingAsync(CancellationToken cancellationToken) => SaveTelemetryAsync(cancellationToken);

    private void RefreshTelemetryRecordingStatus()
    {
        // 기록기가 스스로 멈췄을 수 있으니 UI 상태를 기록기에 맞춘다.
        var recording = _telemetryRecorder.IsRecording;
        // Assigns only on a real change so no needless change notification is raised.
        if (IsTelemetryRecording != recording)
            IsTelemetryRecording = recording;
        // Save availability depends on the recording state and the sample count, so it is
        // re-evaluated on every refresh.
        SaveTelemetryRecordingCommand.NotifyCanExecuteChanged();

        // 버리기 안내 중이면 그 문구를 지우지 않는다.
        if (_telemetryDiscardArmed) return;

        // A recorder that was never started shows no status text.
        if (_telemetryRecorder.StartedAt is null)
        {
            TelemetryRecordingText = string.Empty;
            return;
        }

        var elapsed = _telemetryRecorder.Elapsed(DateTimeOffset.Now);
        var count = _telemetryRecorder.Count;

        // 한 시간을 넘기면 시:분:초, 그 미만은 분:초. 최대 분량에 닿아 멈췄으면 그 사정을 적는다.
        var durationText = elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        // Picks one of three texts: still recording, stopped because MaxSamples was reached, or
        // ended normally. The duration reads "1:05:03" past an hour and "04:07" for 4 minutes 7
        // seconds.
        TelemetryRecordingText = recording
            ? string.Create(CultureInfo.InvariantCulture, $"기록 중 — {count:N0}개 · {durationText}")
            : _telemetryRecorder.IsTruncated
                ? string.Create(CultureInfo.InvariantCulture,
                    $"최대 {_telemetryRecorder.MaxSamples:N0}개에 닿아 기록을 멈췄습니다 — {count:N0}개 · {durationText}")
                : string.Create(CultureInfo.InvariantCulture, $"기록 끝 — {count:N0}개 · {durationText}");
    }

    // ──── 플래시에 저장하지 않은 값 ───────────────────────────

    public int UnsavedFlashCount => _unsavedToFlash.Count;

    public bool HasUnsavedFlash => _unsavedToFlash.Count > 0;

    /// <summary>펌웨어가 쓴 값을 플래시에 바로 남기지 않는 개정이면 따로 플래시 저장이 필요하다.</summary>
    public bool IsFlashSaveNeeded => !FcFirmwareVersion.PersistsWrites(FirmwareProtocolRevision);

    /// <summary>기록 칸에 붙는 안내 — 펌웨어가 쓴 값을 바로 남기는지에 따라 다르다.</summary>
    internal string WrittenValueNote => IsFlashSaveNeeded
        ? "플래시 저장해야 재부팅 후에도 유지됩니다."
        : "FC가 플래시에 바로 기록합니다.";

    /// <summary>
    /// Returns the field itself as a read-only view, so bindings see the current contents; because
    /// the reference never changes, NotifyUnsavedFlash raises the change by hand.
    /// </summary>
    public IReadOnlyCollection<string> UnsavedFlashNames => _unsavedToFlash;

    public string UnsavedFlashCountText => _unsavedToFlash.Count.ToString(CultureInfo.InvariantCulture);

    public string UnsavedFlashToolTip
    {
        get
        {
            // Shows at most UnsavedFlashToolTipNames names; e.g. with 7 pending names and a limit
            // of 5, five are joined and " 외 2개" is appended.
            if (_unsavedToFlash.Count == 0) return string.Empty;
            var names = string.Join(", ", _unsavedToFlash.Take(UnsavedFlashToolTipNames));
            var more = _unsavedToFlash.Count > UnsavedFlashToolTipNames
                ? $" 외 {_unsavedToFlash.Count - UnsavedFlashToolTipNames}개"
                : string.Empty;
            return $"플래시에 저장하지 않은 값 {_unsavedToFlash.Count}개: {names}{more}\n"
                + "FC가 재부팅하면 사라집니다. 누르면 플래시에 저장합니다.";
        }
    }

    public string UnsavedFlashWarning => $"플래시에 저장하지 않은 값 {_unsavedToFlash.Count}개가 FC 재부팅 때 사라집니다.";

    public event Action? CloseConfirmed;

    /// <summary>
    /// The pattern skips only when a protocol exists and reports SupportsExplicitSave false; with a
    /// null _protocol the name is still recorded.
    /// </summary>
    internal void MarkUnsavedToFlash(string name)
    {
        if (_protocol is { SupportsExplicitSave: false }) return;
        // Notifies only when the name is new; a duplicate changes nothing.
        if (_unsavedToFlash.Add(name))
            NotifyUnsavedFlash();
    }

    internal void MarkUnsavedToFlash(IEnumerable<string> names)
    {
        if (_protocol is { SupportsExplicitSave: false }) return;
        // The batch form collects additions first and notifies once, however many names are new.
        var added = false;
        foreach (var name in names)
            added |= _unsavedToFlash.Add(name);
        if (added)
            NotifyUnsavedFlash();
    }

    private void ClearUnsavedFlash()
    {
        // An already empty set raises no notifications.
        if (_unsavedToFlash.Count == 0) return;
        _unsavedToFlash.Clear();
        NotifyUnsavedFlash();
    }

    /// <summary>
    /// On a new session, names left from the previous one become a notice (up to the tooltip limit,
    /// with " …" when more remain) and are then cleared; with none left, any old notice is removed.
    /// </summary>
    private void ResetUnsavedFlashForNewSession()
    {
        if (_unsavedToFlash.Count == 0)
        {
            UnsavedFlashLostNotice = string.Empty;
            return;
        }

        var names = string.Join(", ", _unsavedToFlash.Take(UnsavedFlashToolTipNames))
            + (_unsavedToFlash.Count > UnsavedFlashToolTipNames ? " …" : string.Empty);
        UnsavedFlashLostNotice = $"앞 연결에서 플래시에 저장하지 않은 값 {_unsavedToFlash.Count}개({names})가 있었습니다. "
            + "FC가 그사이 재부팅했다면 사라졌습니다 — 값을 확인하고 필요하면 다시 쓴 뒤 플래시 저장하세요.";
        _unsavedToFlash.Clear();
        NotifyUnsavedFlash();
    }

    private void NotifyUnsavedFlash()
    {
        OnPropertyChanged(nameof(UnsavedFlashCount));
        OnPropertyChanged(nameof(HasUnsavedFlash));
        OnPropertyChanged(nameof(UnsavedFlashNames));
        OnPropertyChanged(nameof(UnsavedFlashCountText));
        OnPropertyChanged(nameof(UnsavedFlashToolTip));
        OnPropertyChanged(nameof(UnsavedFlashWarning));
        OnPropertyChanged(nameof(RebootConfirmCaption));
        // The flash save commands depend on the count, so their availability is refreshed along
        // with the texts.
        SaveToFlashCommand.NotifyCanExecuteChanged();
        SaveUnsavedToFlashCommand.NotifyCanExecuteChanged();
        // Once nothing is unsaved, an open disconnect or close prompt no longer has a reason and
        // is dismissed.
        if (_unsavedToFlash.Count == 0)
        {
            IsDisconnectConfirming = false;
            IsCloseConfirming = false;
        }
    }

    [RelayCommand]
    private void DismissUnsavedFlashLostNotice() => UnsavedFlashLostNotice = string.Empty;

    [RelayCommand(CanExecute = nameof(CanSaveToFlash))]
    private async Task SaveUnsavedToFlashAsync(CancellationToken cancellationToken)
    {
        // While armed, the save is refused with an alert and nothing is written.
        if (IsArmedNow)
        {
            AlertText = "시동 중에는 플래시에 저장하지 않습니다. 시동을 끈 뒤 저장하세요.";
            return;
        }

        await SaveToFlashAsync(cancellationToken);
    }

    [RelayCommand]
    private async Task ConfirmDisconnectAsync()
    {
        IsDisconnectConfirming = false;
        await DisconnectNowAsync();
    }

    [RelayCommand]
    private void CancelDisconnect() => IsDisconnectConfirming = false;

    /// <summary>닫기 전에 확인이 필요한가. 플래시에 저장하지 않은 값이 있는 연결 중에만 한 번 묻는다.</summary>
    public bool RequestCloseConfirmation()
    {
        // The first call in a connected session with unsaved values shows the prompt and returns
        // true; a second call while the prompt is open returns false and clears it, so that close
        // goes through. Reconnecting, lost link health or disposal also skip the prompt.
        if (!IsConnected || !HasUnsavedFlash || IsDisposed || IsStatusReconnecting || IsLinkHealthLost || IsCloseConfirming)
        {
            IsCloseConfirming = false;
            return false;
        }

        IsCloseConfirming = true;
        return true;
    }

    [RelayCommand]
    private void ConfirmClose()
    {
        // Clears the prompt first, then raises CloseConfirmed for the subscriber to act on.
        IsCloseConfirming = false;
        CloseConfirmed?.Invoke();
    }

    [RelayCommand]
    private void CancelClose() => IsCloseConfirming = false;

    // ──── 파라미터 읽기 진행 ───────────────────────────

    public bool IsParameterReadTotalUnknown => ParameterReadTotal <= 0;

    /// <summary>
    /// Three forms: byte-based FTP reads show "FTP 1200/4096 B", an unknown total (zero or less)
    /// shows just "37", and a known count shows "37/420".
    /// </summary>
    public string ParameterReadCountText => IsParameterReadInBytes
        ? $"FTP {ParameterReadReceived}/{ParameterReadTotal} B"
        : ParameterReadTotal <= 0
            ? $"{ParameterReadReceived}"
            : $"{ParameterReadReceived}/{ParameterReadTotal}";

    public string ParameterReadProgressText => "파라미터 읽는 중 " + ParameterReadCountText;

    // ──── 앱 업데이트 ───────────────────────────

    public string VersionText { get; }

    /// <summary>
    /// ?? binds tighter than ?:, so a null updater counts as false and gets the restart text.
    /// </summary>
    public string ApplyUpdateText => _updater?.RequiresUserInstall ?? false ? "설치" : "재시작해 적용";

    public string ApplyUpdateToolTip => _updater?.RequiresUserInstall ?? false
        ? "시스템 설치 화면을 엽니다. FC에 연결된 동안에는 설치하지 않습니다. 연결을 끊은 뒤 누르세요."
        : "FC에 연결된 동안에는 적용하지 않습니다. 연결을 끊은 뒤 누르세요.";

    public async Task CheckForUpdatesAsync()
    {
        var updater = _updater;
        // With no updater, an unsupported one, or a disposed model, no check runs and the status
        // text is left alone.
        if (updater is null || !updater.IsSupported || IsDisposed) return;

        var token = _updateCancellation.Token;
        try
        {
            // Waits three seconds before downloading; a cancellation during this wait ends the
            // check quietly.
            await Task.Delay(TimeSpan.FromSeconds(3), token);
            // Progress<int> runs its callback on the context captured when it is created here.
            var progress = new Progress<int>(p => UpdateStatusText = $"새 판 내려받는 중 {p}%");
            var version = await updater.DownloadLatestAsync(progress, token);
            // A null version clears the status text and leaves IsUpdateReady unchanged.
            if (version is null)
            {
                UpdateStatusText = string.Empty;
                return;
            }

            IsUpdateReady = true;
            UpdateStatusText = updater.RequiresUserInstall
                ? $"v{version} 내려받음 — 설치를 누르세요"
                : $"v{version} 준비됨 — 다음 실행 때 적용";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation not caused by _updateCancellation,
            // shows up in the status text with its message.
            UpdateStatusText = "업데이트 확인 실패: " + ex.Message;
        }
    }

    /// <summary>
    /// Restarting is refused while any connection, reconnect, firmware upload or connect attempt is
    /// in progress.
    /// </summary>
    private bool CanRestartToUpdate =>
        IsUpdateReady && !IsConnected && !IsReconnecting && !IsFirmwareUploading && !ConnectCommand.IsRunning && !IsDisposed;

    [RelayCommand(CanExecute = nameof(CanRestartToUpdate))]
    private void RestartToUpdate()
    {
        // Re-checks at click time, since the state may have changed after CanExecute was last
        // evaluated; the button is refreshed and nothing is applied.
        if (!CanRestartToUpdate)
        {
            RestartToUpdateCommand.NotifyCanExecuteChanged();
            return;
        }

        try
        {
            // A failure to apply or restart becomes an alert instead of propagating.
            _updater?.ApplyAndRestart();
            if (_updater?.RequiresUserInstall ?? false)
                UpdateStatusText = "설치 화면을 열었습니다 — 허용 설정이 열렸다면 허용한 뒤 다시 누르세요";
        }
        catch (Exception ex)
        {
            AlertText = "업데이트를 적용하지 못했습니다: " + ex.Message;
        }
    }

    public void ScheduleUpdateOnExit()
    {
        // Nothing is scheduled unless a download finished.
        if (!IsUpdateReady) return;
        try
        {
            _updater?.ApplyOnExit();
        }
        catch
        {
            // 종료 중이니 적용 예약 실패는 무시한다.
        }
    }

    private void InitializeUpdateGuards()
    {
        // ConnectCommand.IsRunning feeds CanRestartToUpdate but is not a property of this model,
        // so the command's own change event triggers the refresh.
        ConnectCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ConnectCommand.IsRunning))
                RestartToUpdateCommand.NotifyCanExecuteChanged();
        };
    }

    // ──── 링크 상태 ───────────────────────────

    /// <summary>MAVLink 전용 시리얼 포트에 연결돼 있으면 느린 링크 기준으로 텔레메트리 신선도를 판단한다.</summary>
    internal TimeSpan TelemetryStaleAfter => IsConnected && IsMavlinkOnlySerialPort()
        ? TelemetryFreshness.SlowLinkStaleAfter
        : TelemetryFreshness.StaleAfter;

    /// <summary>
    /// The port name here must match exactly; an unknown port yields false and the normal
    /// StaleAfter window.
    /// </summary>
    private bool IsMavlinkOnlySerialPort() =>
        Mode == ConnectionMode.Serial
        && (DiscoveredPorts.FirstOrDefault(p => p.Name == SerialPort)?.MavlinkOnly ?? false);

    /// <summary>
    /// A static, settable delay shared by every instance; it defaults to ten seconds.
    /// </summary>
    internal static TimeSpan RadioUartHintDelay { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>연결 뒤 한동안 받아들인 프레임이 없으면 무선 UART 설정을 점검하라는 안내를 띄운다.</summary>
    private async Task HintRadioUartAsync(FpgaFcProtocol protocol, CancellationToken cancellationToken)
    {
        try
        {
            // A cancellation during the wait returns without any hint.
            await Task.Delay(RadioUartHintDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A hint is due only if the link is still up and not one frame has been accepted.
        if (!IsConnected || protocol.AcceptedFrames > 0) return;

        // Bytes arriving with no accepted frame give the garbled hint; no bytes at all give the
        // silent hint.
        var hint = protocol.RawBytesReceived > 0 ? RadioUartGarbledHint : RadioUartSilentHint;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Re-checks on the UI thread, since a frame could have arrived or the link dropped
            // after the check above.
            if (IsConnected && protocol.AcceptedFrames == 0)
                AlertText = hint;
        });
    }

    private async Task SwitchUsbConsoleIfNeededAsync(FpgaFcProtocol protocol, ILink link, BootloaderDetector bootloader, CancellationToken cancellationToken)
    {
        // Cancellation and I/O, invalid-operation or access errors are absorbed so the connection
        // stays as it is; any other exception faults the returned task.
        try
        {
            // A false result means no switch was made, so nothing is recorded or announced.
            if (!await UsbConsoleMode.EnsureMavlinkAsync(protocol, link, null, cancellationToken, bootloader))
                return;

            // The flag is set on the calling thread before the UI message is posted, and the
            // message is appended only if still connected.
            _usbConsoleEntered = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (IsConnected)
                    StatusText += " · FC USB 콘솔을 MAVLink 모드로 전환했습니다(끊을 때 되돌립니다)";
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // 전환하지 못해도 연결은 그대로 둔다.
        }
    }
}
