/*
 * Keeps the serial port list in step with port scans, and runs a two-step FC reboot. It also
 * drives the automatic reconnect loop, compares a parameter backup file with the FC's values,
 * writes edited parameters, and restores saved settings. StartReconnect records which port and
 * device to find again, then starts RunReconnectAsync. The loop waits for the port through
 * WaitForSerialPortAsync and reopens the session. _reconnectCancellation and _reconnectLoop
 * identify the running loop, so CancelReconnectAsync and the loop's own cleanup agree on which run
 * to stop. Rebooting needs RequestReboot before ConfirmRebootAsync. LoadBackupAsync only fills the
 * file-value column, and WriteAllModifiedAsync does the writing. ApplySavedSettings sets
 * _restoringSettings so that UpdateUiSettings does not save values while they are being restored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Files;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Merges one scan result into DiscoveredPorts in place: it removes gone ports, inserts new
    /// ones in sorted position, and refreshes each row's metadata. It then picks the selected port
    /// and sets the status text. On the first scan the preference flag passed to Compute is true
    /// even when preferDrone is false.
    /// </summary>
    private void ApplyPortScan(IReadOnlyList<LinkEndpoint> endpoints, bool preferDrone = false)
    {
        // 앱이 이미 연결돼 있으면 화면에 보이는 포트 목록이 연결 중인 포트와 어긋나지 않게 그대로 둔다.
        if (IsConnected) return;

        // known holds the names the scan reported, and live holds the names currently shown.
        // Compute diffs the two, using the current selection, the preferred port, the FcMavlink
        // targets and the history ranking to pick a selection.
        IReadOnlyList<string> known = endpoints.Select(e => e.Target).ToList();
        IReadOnlyList<string> live = DiscoveredPorts.Select(p => p.Name).ToList();

        var change = SerialPortWatch.Compute(
            live, known, SerialPort, _preferredSerialPort,
            endpoints.Where(e => e.Role == SerialPortRole.FcMavlink).Select(e => e.Target).ToList(),
            preferDrone || !_portsScannedOnce,
            SerialDeviceHistory.RankPorts(
                _serialDeviceHistory,
                endpoints.Select(e => (e.Target, e.DeviceSerial))));
        // firstScan is read before the flag is set so that the status-text logic below can still
        // tell a first scan apart.
        bool firstScan = !_portsScannedOnce;
        _portsScannedOnce = true;

        foreach (string removed in change.Removed)
        {
            // Names match ignoring case, so a port reported as "com3" removes the row "COM3".
            SerialPortChoice? gone = DiscoveredPorts.FirstOrDefault(p => string.Equals(p.Name, removed, StringComparison.OrdinalIgnoreCase));
            if (gone is not null) DiscoveredPorts.Remove(gone);
        }

        // 새 포트는 이름 순서를 지키는 자리에 끼워 넣는다.
        foreach (string added in change.Added)
        {
            // The loop walks forward to the first row that NameComparer does not place before the
            // new name. This keeps the list ordered, provided it was ordered before the insert.
            int index = 0;
            while (index < DiscoveredPorts.Count && SerialPortWatch.NameComparer.Compare(DiscoveredPorts[index].Name, added) < 0) index++;
            DiscoveredPorts.Insert(index, new SerialPortChoice(added));
        }

        // Every row is refreshed, not only new ones. A port with no matching endpoint falls back
        // to an empty description, the default role, null serial and baud rate, and MavlinkOnly
        // false.
        foreach (SerialPortChoice port in DiscoveredPorts)
        {
            LinkEndpoint? endpoint = endpoints.FirstOrDefault(e => string.Equals(e.Target, port.Name, StringComparison.OrdinalIgnoreCase));
            port.Description = endpoint?.Description?.Trim() ?? string.Empty;
            port.Role = endpoint?.Role ?? default(SerialPortRole);
            port.DeviceSerial = endpoint?.DeviceSerial;
            port.FixedBaudRate = endpoint?.FixedBaudRate;
            port.MavlinkOnly = endpoint?.MavlinkOnly ?? false;
        }

        // The selection becomes Compute's choice, or an empty string when it chose nothing. During
        // a reconnect, WaitForSerialPortAsync owns the selection instead.
        if (!IsReconnecting) SerialPort = change.Selected ?? string.Empty;
        if (IsReconnecting) return; // 자동 재연결(포트 감시)이 진행 중이면 자리표시자를 덮어쓰지 않는다.
        if (DiscoveredPorts.Count == 0)
        {
            PortStatusText = "직렬 포트가 없습니다. FC를 꽂으면 자동으로 나타납니다.";
            return;
        }

        // 첫 스캔이면 안내 문구를 비우고, 변화가 없으면 그대로 둔다.
        if (firstScan || !change.HasChanges)
        {
            if (firstScan) PortStatusText = string.Empty;
            return;
        }

        // Example: Added [COM4], Removed [COM3] and Selected COM4 give "COM4 연결됨 · COM3 분리됨 — COM4
        // 선택". With no selection, the dash suffix is omitted.
        var parts = new List<string>();
        if (change.Added.Count > 0) parts.Add(string.Join(", ", change.Added) + " 연결됨");
        if (change.Removed.Count > 0) parts.Add(string.Join(", ", change.Removed) + " 분리됨");
        PortStatusText = string.Join(" · ", parts) + (change.Selected is null ? string.Empty : $" — {change.Selected} 선택");
    }

    /// <summary>
    /// The second argument is true here and false in WaitForSerialPortAsync.
    /// </summary>
    [RelayCommand]
    private Task RefreshPortsAsync(CancellationToken cancellationToken) => ScanPortsAsync(cancellationToken, true);

    public string RebootConfirmCaption => HasUnsavedFlash
        ? $"플래시에 저장하지 않은 값 {UnsavedFlashCount}개가 재부팅하면 사라집니다 — 남기려면 먼저 플래시에 저장하세요. " +
          "FC는 약 2초 뒤 다시 켜지고 파라미터를 플래시에서 다시 불러옵니다."
        : "FC는 약 2초 뒤 다시 켜지고 파라미터를 플래시에서 다시 불러옵니다. " +
          "USB 연결은 그대로이며, 다시 켜지면 파라미터를 다시 읽습니다.";

    /// <summary>
    /// Requesting is blocked while a confirmation is already showing. Confirming requires one to be
    /// showing and the FC not armed.
    /// </summary>
    private bool CanRequestReboot => IsConnected && FpgaFc is not null && !IsBusy && !IsRebootConfirming;

    private bool CanConfirmReboot => IsConnected && FpgaFc is not null && !IsBusy && !IsArmed && IsRebootConfirming;

    [RelayCommand(CanExecute = nameof(CanRequestReboot))]
    private void RequestReboot()
    {
        // Armed state is checked again at run time. When armed, the refusal message is shown
        // instead of entering confirmation.
        if (IsArmedNow) { AlertText = RebootArmedMessage; return; }
        AlertText = string.Empty;
        IsRebootConfirming = true;
    }

    [RelayCommand]
    private void CancelReboot() => IsRebootConfirming = false;

    [RelayCommand(CanExecute = nameof(CanConfirmReboot))]
    private async Task ConfirmRebootAsync()
    {
        // Confirmation is cleared first, so every early return below still leaves the prompt
        // closed. FpgaFc is copied to a local so the same protocol object is used throughout.
        IsRebootConfirming = false;
        FpgaFcProtocol? fc = FpgaFc;
        if (fc is null) return;
        if (IsArmedNow) { AlertText = RebootArmedMessage; return; }

        // Both values are captured before the reboot, because ClearUnsavedFlash runs afterwards
        // and the message still needs the lost count.
        bool rereadParameters = HasParameters;
        int lostUnsaved = UnsavedFlashCount;
        var started = Stopwatch.StartNew();
        IsBusy = true;
        AlertText = string.Empty;
        ProgressText = "FC를 재부팅하는 중…";
        try
        {
            // RebootAsync returns false when the FC did not come back in time. Unsaved-flash
            // tracking is cleared whenever the call completes without throwing, because the
            // volatile values are gone either way.
            bool returned = await fc.RebootAsync(FcRebootTarget.Application);
            ClearUnsavedFlash();
            if (!returned)
            {
                // 포트가 진짜로 사라졌을 때만 "끊겼다"고 한다 — 타임아웃까지 거짓 단정하지 않는다.
                if (fc.IsLinkClosed)
                {
                    ProgressText = RebootLinkClosedMessage;
                    return;
                }
                AlertText = $"FC가 재부팅을 받아들였지만 {FpgaFcProtocol.RebootReturnTimeout.TotalSeconds:0}초 안에 다시 응답하지 않았습니다. 연결과 FC 전원을 확인하세요.";
                ProgressText = string.Empty;
                return;
            }
        }
        catch (Exception exception) when (exception is FpgaFcProtocolException or InvalidOperationException)
        {
            // Only protocol and invalid-operation errors become an alert; other exceptions
            // propagate. The finally block clears IsBusy on every path, including the returns
            // inside try.
            AlertText = exception.Message;
            ProgressText = string.Empty;
            return;
        }
        finally { IsBusy = false; }

        // Elapsed covers the whole reboot wait. For example, 2.34 s is formatted with "0.0" as
        // "2.3초".
        string done = $"FC를 재부팅했습니다({started.Elapsed.TotalSeconds:0.0}초 만에 다시 켜짐)." +
                      (lostUnsaved > 0 ? $" 플래시에 저장하지 않았던 값 {lostUnsaved}개는 사라졌습니다." : string.Empty);
        // Parameters are re-read only if they had been loaded before the reboot and the read
        // command can run now. Otherwise only the completion message is shown.
        if (!rereadParameters || !ReadParametersCommand.CanExecute(null))
        {
            ProgressText = done;
            return;
        }
        ProgressText = done + " 파라미터를 다시 읽는 중…";
        // The read command writes its own ProgressText, so the reboot message is prepended to that
        // text afterwards.
        await ReadParametersCommand.ExecuteAsync(null);
        // 다시 읽기까지 성공했을 때만 이 문구가 남는다 — 오류 문구(AlertText)가 있으면 그것이 보인다.
        if (string.IsNullOrEmpty(AlertText)) ProgressText = done + " " + ProgressText;
    }

    /// <summary>
    /// Both commands' CanExecute depend on connection, busy and confirmation state, so the UI must
    /// re-query them whenever these change.
    /// </summary>
    private void NotifyRebootCommands()
    {
        RequestRebootCommand.NotifyCanExecuteChanged();
        ConfirmRebootCommand.NotifyCanExecuteChanged();
    }

    // ─── 연결 끊김과 자동 재연결 ───────────────────────────

    /// <summary>연결이 없고 자동 재연결도 돌지 않을 때만 연결 버튼을 보인다.</summary>
    public bool ShowConnectButton => IsDisconnected && !IsReconnecting;

    /// <summary>연결 중이거나 자동 재연결 중이면 연결 끊기 버튼을 보인다.</summary>
    public bool ShowDisconnectButton => IsConnected || IsReconnecting;

    /// <summary>
    /// Picks the port, device serial and role to look for again, then starts the loop. The new
    /// CancellationTokenSource is stored before IsReconnecting is set, so the loop's finally can
    /// recognise itself as the current run.
    /// </summary>
    private void StartReconnect(string reason)
    {
        if (IsDisposed) return;
        // 직렬 연결이었으면 실제로 열었던 포트와 장치를 다시 찾을 대상으로 삼는다.
        if (Mode == ConnectionMode.Serial && !string.IsNullOrEmpty(_connectedSerialPort))
        {
            _reconnectSerialPort = _connectedSerialPort;
            _reconnectDeviceSerial = _connectedDeviceSerial;
            _reconnectPortRole = _connectedPortRole;
        }
        else
        {
            // When there is no recorded serial connection, the current selection is the target.
            // Its device serial and role come from the displayed row, or null and the default role
            // if that row is absent.
            _reconnectSerialPort = SerialPort;
            SerialPortChoice? choice = DiscoveredPorts.FirstOrDefault(p => string.Equals(p.Name, SerialPort, StringComparison.OrdinalIgnoreCase));
            _reconnectDeviceSerial = choice?.DeviceSerial;
            _reconnectPortRole = choice?.Role ?? default(SerialPortRole);
        }
        var cancellation = new CancellationTokenSource();
        _reconnectCancellation = cancellation;
        IsReconnecting = true;
        _reconnectLoop = RunReconnectAsync(reason, cancellation);
    }

    /// <summary>
    /// Cancels the current run and awaits the loop, so the loop's cleanup has finished before this
    /// returns. Failures of the loop other than cancellation are ignored here.
    /// </summary>
    private async Task CancelReconnectAsync()
    {
        CancellationTokenSource? cancellation = _reconnectCancellation;
        if (cancellation is null) return;
        await cancellation.CancelAsync();
        Task? loop = _reconnectLoop;
        if (loop is not null)
        {
            try { await loop; }
            catch (Exception exception) when (exception is not OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Cancellation is started without awaiting. IsReconnecting is cleared later by the loop's
    /// finally block, not here.
    /// </summary>
    private void StopReconnectForSettingsChange()
    {
        if (!IsReconnecting) return;
        _ = CancelReconnectAsync();
        AlertText = "연결 설정을 바꿔 자동 재연결을 멈췄습니다.";
    }

    /// <summary>
    /// Each pass shows the attempt number, waits the policy delay and, in serial mode, waits for
    /// the port. It then tries to open a session; a null result from OpenSessionAsync counts as
    /// success and ends the loop. Any other failure is recorded and the loop repeats until
    /// cancelled.
    /// </summary>
    private async Task RunReconnectAsync(string reason, CancellationTokenSource cancellation)
    {
        CancellationToken token = cancellation.Token;
        // Trailing periods and spaces are trimmed so the reason fits inside the parentheses. For
        // example, "timeout. " becomes "timeout".
        reason = reason.TrimEnd('.', ' ');
        string lastFailure = string.Empty;
        try
        {
            while (!token.IsCancellationRequested)
            {
                int attempt = _reconnectAttempt + 1;
                AlertText = $"연결이 끊겼습니다({reason}). 다시 연결하는 중… ({attempt}번째 시도) — 멈추려면 [연결 끊기], 연결 설정을 바꿔도 멈춥니다.{lastFailure}";
                await DelayBeforeReconnectAsync(ReconnectPolicy.DelayBefore(attempt), token);
                attempt = _reconnectAttempt + 1;
                try
                {
                    if (Mode == ConnectionMode.Serial) await WaitForSerialPortAsync(reason, token);
                    // The attempt counter advances before the session opens, so failed attempts
                    // are counted as well. This loop never resets it.
                    _reconnectAttempt = attempt;
                    // A non-null result neither ends the loop nor updates lastFailure, so the next
                    // message still shows the previous failure text.
                    if (await OpenSessionAsync(true, token) is null)
                    {
                        ShowReconnected();
                        return;
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _reconnectAttempt = attempt;
                    // After a failed attempt the partial session is torn down. Teardown errors are
                    // ignored so the loop can keep trying.
                    try { await TearDownSessionAsync(); }
                    catch (Exception teardownError) when (teardownError is not OperationCanceledException) { }
                    lastFailure = " 직전 시도 실패: " + exception.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // This is reached only by errors outside the inner try, such as a failing delay. It
            // ends reconnection and asks the user to connect by hand.
            AlertText = "자동 재연결이 멈췄습니다(" + exception.Message + "). [연결]을 눌러 다시 연결하세요.";
        }
        finally
        {
            // 그 사이 새 재연결이 시작됐으면 그쪽 상태는 건드리지 않는다.
            if (ReferenceEquals(_reconnectCancellation, cancellation))
            {
                _reconnectCancellation = null;
                _reconnectLoop = null;
                IsReconnecting = false;
            }
            // The source is disposed on every exit, whether or not this run is still the current
            // one.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when there is no target port. Otherwise it scans once, then polls
    /// ChooseReconnectPort every 500 ms. The delay throws on cancellation, which ends the wait.
    /// </summary>
    private async Task WaitForSerialPortAsync(string reason, CancellationToken cancellationToken)
    {
        string? port = _reconnectSerialPort;
        if (string.IsNullOrEmpty(port)) return;
        await ScanPortsAsync(cancellationToken, false);
        string? chosen;
        while ((chosen = ChooseReconnectPort(port)) is null)
        {
            string device = string.IsNullOrWhiteSpace(_reconnectDeviceSerial) ? string.Empty : "(장치 " + _reconnectDeviceSerial + ")";
            AlertText = $"연결이 끊겼습니다({reason}). {port}{device} 포트가 다시 연결되기를 기다리는 중… — 멈추려면 [연결 끊기], 연결 설정을 바꿔도 멈춥니다.";
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }
        // 같은 장치가 다른 포트 이름으로 돌아왔으면 그 포트로 옮겨 간다.
        if (!string.Equals(chosen, port, StringComparison.OrdinalIgnoreCase))
        {
            // Both the reconnect target and the preferred port move to the new name, so later
            // scans and attempts follow the device.
            _reconnectSerialPort = chosen;
            _preferredSerialPort = chosen;
            PortStatusText = $"{port} 장치({_reconnectDeviceSerial})가 {chosen}로 다시 잡혀 그 포트로 다시 연결합니다";
        }
        // ApplyPortScan skips its own selection while IsReconnecting is true, so this assignment
        // is not overwritten by scans.
        if (SerialPort != chosen) SerialPort = chosen;
    }

    /// <summary>
    /// Prefixes the status text and starts a timed removal that is not awaited.
    /// </summary>
    private void ShowReconnected()
    {
        AlertText = string.Empty;
        StatusText = ReconnectedPrefix + StatusText;
        _ = ClearReconnectedNoticeAsync();
    }

    private async Task ClearReconnectedNoticeAsync()
    {
        // The prefix is removed only if the status still starts with it. If the text was replaced
        // in the meantime, nothing changes, and a doubled prefix loses only one copy.
        await Task.Delay(ReconnectedNoticeDuration);
        if (StatusText.StartsWith(ReconnectedPrefix, StringComparison.Ordinal))
            StatusText = StatusText.Substring(ReconnectedPrefix.Length);
    }

    // ─── 파라미터 검증·백업·복원 ─────────────────────────────────────

    private bool CanRestoreFromFile => IsConnected && !IsBusy && _allParameters.Count > 0 && FileDialogs is not null;

    // 백업 파일을 읽어 지금 FC 값과 어떻게 다른지 보여 준다. 실제로 FC에 적는 것은 하지 않는다.
    [RelayCommand(CanExecute = nameof(CanRestoreFromFile))]
    private async Task LoadBackupAsync(CancellationToken cancellationToken)
    {
        // Only file-access and invalid-operation errors from the dialog are reported. A null
        // result means the user cancelled.
        IFileDialogs? dialogs = FileDialogs;
        if (dialogs is null) return;
        (string FileName, string Text)? picked;
        try { picked = await dialogs.OpenTextAsync("파라미터 백업 불러오기", "파라미터 파일", ".param", cancellationToken); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AlertText = "백업 파일을 열지 못했습니다: " + exception.Message;
            return;
        }
        if (picked is not { } chosen) return;
        (string fileName, string text) = chosen;

        // Lines that fail to parse go to Errors. With no usable entries, only the first error's
        // line number and reason are shown.
        ParsedParameterFile parsed = ParameterRestore.Parse(text);
        if (parsed.Entries.Count == 0)
        {
            AlertText = fileName + "에서 파라미터를 하나도 읽지 못했습니다." +
                        (parsed.Errors.Count > 0 ? $" 첫 오류: {parsed.Errors[0].Line}행 — {parsed.Errors[0].Reason}" : string.Empty);
            return;
        }

        // 표시 이름은 FC 쪽이 더 최근일 수 있다(펌웨어가 파라미터를 개명하면 백업은 옛 이름을 지닌다).
        ParameterRestorePlan dryRun = ParameterRestore.Plan(
            _allParameters.Select(r => (r.Name, r.Value)).ToList(), parsed.Entries);
        // Plan compares the FC's current values with the file by name. AlignNames maps renamed
        // file entries onto the FC's names, ignoring case. Rows without a match get FileValue
        // null, so values from an earlier file do not linger. Two aligned entries whose names
        // differ only by case would make ToDictionary throw.
        HashSet<string> known = new(_allParameters.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> aligned = ParameterRestore.AlignNames(parsed.Entries, known)
            .ToDictionary(e => e.Name, e => e.Value, StringComparer.OrdinalIgnoreCase);
        foreach (ParameterRowViewModel row in _allParameters)
            row.FileValue = aligned.TryGetValue(row.Name, out double v) ? v : null;

        // The filter is cleared and the first tree node selected, so an earlier filter cannot hide
        // the rows that differ.
        LoadedFileName = fileName;
        ParameterFilter = string.Empty;
        SelectedParameterNode = ParameterTreeRoots.FirstOrDefault();
        // 다른 값이 하나도 없으면 차이 보기를 켤 이유가 없다.
        ShowDifferencesOnly = dryRun.Changes.Count > 0;
        ApplyParameterFilter();

        // Notes are joined with ". " and end with a period; two notes give "A. B.".
        var notes = new List<string>();
        if (parsed.Errors.Count > 0) notes.Add($"읽지 못한 줄 {parsed.Errors.Count}개(첫 오류 {parsed.Errors[0].Line}행: {parsed.Errors[0].Reason})");
        if (dryRun.OnlyInFile.Count > 0)
        {
            // At most five names are listed, followed by " …" when there are more.
            string sample = string.Join(", ", dryRun.OnlyInFile.Take(5)) + (dryRun.OnlyInFile.Count > 5 ? " …" : string.Empty);
            notes.Add($"지금 FC에 없는 파라미터 {dryRun.OnlyInFile.Count}개({sample}) — 다른 펌웨어 표로 만든 백업일 수 있습니다");
        }
        if (dryRun.SkippedReadOnly.Count > 0)
            notes.Add($"읽기 전용 값 {dryRun.SkippedReadOnly.Count}개({string.Join(", ", dryRun.SkippedReadOnly.Take(6))})는 " +
                      "백업과 달라도 복원하지 않습니다 — 보정값은 보정 명령으로만 바뀌고 보드 고유 번호(XF_HW_ID)는 FC가 정합니다");
        if (dryRun.NotInFile.Count > 0) notes.Add($"백업에 없는 파라미터 {dryRun.NotInFile.Count}개는 지금 값 그대로 둡니다");
        AlertText = notes.Count > 0 ? string.Join(". ", notes) + "." : string.Empty;

        // Shows up to three old→new name pairs, followed by " …" when more names were matched by
        // alias.
        string aliasNote = dryRun.MatchedByAlias.Count == 0
            ? string.Empty
            : $" 이름이 바뀐 {dryRun.MatchedByAlias.Count}개는 FC 이름으로 맞췄습니다" +
              $"({string.Join(", ", dryRun.MatchedByAlias.Take(3).Select(m => m.Item1 + "→" + m.Item2))}{(dryRun.MatchedByAlias.Count > 3 ? " …" : string.Empty)}).";
        ProgressText = dryRun.Changes.Count == 0
            ? $"{fileName}: 지금 FC 값과 모두 같습니다({dryRun.UnchangedCount}개)."
            : $"{fileName}: FC와 다른 값 {dryRun.Changes.Count}개를 '파일 값' 열에 표시했습니다(같은 값 {dryRun.UnchangedCount}개). " +
              "반영하려면 '파일 적용'으로 편집란에 채운 뒤 '바뀐 값 모두 쓰기'를 누르세요.";
        ProgressText += aliasNote;
        // File values changed, so whether the apply command can run must be re-evaluated.
        ApplyFileCommand.NotifyCanExecuteChanged();
    }

    private bool CanWriteAllModified => IsConnected && !IsBusy && _allParameters.Count > 0;

    [RelayCommand(CanExecute = nameof(CanWriteAllModified))]
    private async Task WriteAllModifiedAsync()
    {
        // All candidates are validated before anything is written: one unparsable or out-of-range
        // value aborts the whole batch. Rows with a parse error are included so that a bad entry
        // blocks the batch instead of being skipped.
        IVehicleProtocol? protocol = _protocol;
        if (protocol is null) return;

        var targets = new List<(ParameterRowViewModel Row, double Value)>();
        foreach (ParameterRowViewModel row in _allParameters.Where(r => !r.IsReadOnly && (r.IsModified || r.HasParseError)))
        {
            if (!row.TryParseEdit(out double value))
            {
                AlertText = $"'{row.Name}'에 입력한 값을 숫자로 읽을 수 없어 아무것도 쓰지 않았습니다.";
                return;
            }
            if (!row.Descriptor.IsInKnownRange(value))
            {
                AlertText = $"'{row.Name}' 값 {value}가 알려진 범위({row.RangeText})를 벗어나 아무것도 쓰지 않았습니다.";
                return;
            }
            targets.Add((row, value));
        }
        if (targets.Count == 0)
        {
            ProgressText = "FC 값과 다른 편집란이 없습니다.";
            return;
        }

        // 시동 중에는 비행 중 조정이 허용된 파라미터만 쓴다 — 하나라도 아니면 아무것도 쓰지 않는다.
        if (IsArmedNow)
        {
            // When every target is tunable, FirstOrDefault returns the default tuple, whose Row is
            // null.
            ParameterRowViewModel? locked = targets.FirstOrDefault(t => !FlightTunableParameters.IsTunableWhileArmed(t.Row.Name)).Row;
            if (locked is not null)
            {
                AlertText = FlightTunableParameters.ArmedRefusal(locked.Name) + " 아무것도 쓰지 않았습니다.";
                return;
            }
        }

        // Writes go one at a time with CancellationToken.None, so a started batch cannot be
        // cancelled. Each write stores the FC's returned value and marks the name as unsaved to
        // flash. If one fails, the earlier writes stay: with 5 targets failing on the third, the
        // alert says 2 written and 3 left.
        IsBusy = true;
        AlertText = string.Empty;
        int written = 0;
        var adjusted = new List<string>();
        try
        {
            foreach ((ParameterRowViewModel row, double value) in targets)
            {
                ProgressText = $"쓰는 중 {written + 1}/{targets.Count}: {row.Name}";
                ParameterReading reading = await protocol.WriteParameterAsync(row.Descriptor, value, CancellationToken.None);
                row.ApplyWriteResult(value, reading.Value);
                MarkUnsavedToFlash(row.Name);
                if (row.WasAdjustedByFc) adjusted.Add(row.Name);
                written++;
            }
            ProgressText = $"{written}개를 FC가 확인했습니다." +
                           (adjusted.Count > 0 ? " FC가 조정한 값: " + string.Join(", ", adjusted) + "." : string.Empty) +
                           (protocol.SupportsExplicitSave ? " 아직 휘발성 메모리에만 있습니다 — 플래시 저장을 눌러야 유지됩니다." : string.Empty);
        }
        catch (Exception exception) when (exception is FpgaFcProtocolException or InvalidOperationException)
        {
            // 중간에 실패하면 몇 개까지 썼는지 알린다.
            AlertText = $"{targets.Count}개 중 {written}개를 쓰고 멈췄습니다. " +
                        $"남은 {targets.Count - written}개는 쓰지 않았습니다. 원인: {exception.Message}";
            ProgressText = string.Empty;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Loading, writing and factory reset share the same enabling conditions, so they are refreshed
    /// together.
    /// </summary>
    private void NotifyRestoreCommands()
    {
        LoadBackupCommand.NotifyCanExecuteChanged();
        WriteAllModifiedCommand.NotifyCanExecuteChanged();
        NotifyFactoryResetCommands();
    }

    // ─── 설정 ─────────────────────────────────────

    public AppSettingsStore? Settings => _settings;

    [RelayCommand]
    private void ResetShellLayout() => ShellLayout = ShellLayoutSettings.Default;

    /// <summary>다른 화면이 탭을 바꿀 수 있게 연다.</summary>
    public void SelectTab(MainTab tab) => SelectedTabIndex = (int)tab;

    /// <summary>복원 도중에는 UI 설정을 저장하지 않는다.</summary>
    internal void UpdateUiSettings(Func<UiSettings, UiSettings> change)
    {
        // Skipped during a restore so that applying saved UI values does not write them back. A
        // missing Ui section starts from a new UiSettings.
        if (_restoringSettings || _settings is null) return;
        _settings.Update(s => s with { Ui = change(s.Ui ?? new UiSettings()) });
    }

    private void ApplySavedSettings()
    {
        if (_settings is null) return;
        // _restoringSettings stays set for the whole restore, and the finally block clears it even
        // if applying a value throws.
        AppSettings saved = _settings.Load();
        _restoringSettings = true;
        try
        {
            ApplySavedConnection(saved.LastConnection);
            // A missing history becomes an empty list, so later ranking always has a collection.
            _serialDeviceHistory = saved.SerialDeviceHistory ?? [];
            // 손으로 고친 파일일 수도 있다 — 검증해서만 쓴다.
            ShellLayout = Fenbetix.Core.Layout.ShellLayout.Sanitize(saved.ShellLayout);
            UiSettings? ui = saved.Ui;
            if (ui is not null)
            {
                // The saved tab name must match exactly and be a defined value. The SITL tab is
                // restored only when SITL is available; otherwise the current tab stays.
                if (Enum.TryParse(ui.SelectedTab, ignoreCase: false, out MainTab savedTab) && Enum.IsDefined(savedTab))
                {
                    if (savedTab != MainTab.Sitl || IsSitlAvailable) SelectedTabIndex = (int)savedTab;
                }
                IsHudPanelCollapsed = ui.HudPanelCollapsed;
                TelemetryChart.RestoreSaved(ui.ChartChannels, ui.ChartTimeWindowSeconds);
                Overview.RestoreCollapsedCards(ui.CollapsedCards);
            }
        }
        finally { _restoringSettings = false; }
    }

    /// <summary>
    /// Only non-blank saved fields overwrite the current ones. The serial mode and port are
    /// restored only when serial can be used here.
    /// </summary>
    private void ApplySavedConnection(LastConnection? last)
    {
        if (last is null) return;

        // 직렬 모드는 이 환경에서 직렬을 쓸 수 있을 때만 되살린다.
        if (Enum.TryParse(last.Mode, out ConnectionMode mode) && (mode != ConnectionMode.Serial || CanUseSerial))
        {
            Mode = mode;
        }
        if (!string.IsNullOrWhiteSpace(last.TcpHost)) TcpHost = last.TcpHost;
        if (!string.IsNullOrWhiteSpace(last.TcpPort)) TcpPort = last.TcpPort;
        if (!string.IsNullOrWhiteSpace(last.UdpPort)) UdpPort = last.UdpPort;
        if (!string.IsNullOrWhiteSpace(last.SerialBaudRate)) SerialBaudRate = last.SerialBaudRate;

        if (CanUseSerial && !string.IsNullOrWhiteSpace(last.SerialPort))
        {
            // The preferred port is set too, so ApplyPortScan can keep this port chosen once a
            // scan reports it.
            _preferredSerialPort = last.SerialPort;
            SerialPort = last.SerialPort;
        }
    }
}
