/*
 * Keeps the main view model fed while a session runs and shuts it down at the end.
 * PumpTelemetryAsync pulls samples off the protocol, batches them by a refresh interval and
 * applies each batch on the UI thread. PumpStatusAsync polls the FC every 250 ms, copies
 * heartbeat, arming, firmware and link health into properties, and ends the session when the link
 * closes or goes silent. The file also opens links from the connection fields, refreshes the
 * device bar from a timer, and runs flash save and the two-step factory reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Device;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromMilliseconds(250);

    public bool IsDisposed => _isDisposed;

    /// <summary>창을 닫을 때 한 번만 정리한다: 재연결·포트 감시·세션을 멈추고 하위 화면 모델을 놓는다.</summary>
    public ValueTask DisposeAsync()
    {
        // The first call starts DisposeCoreAsync and keeps its task; later calls return that same
        // task, so shutdown runs once.
        _disposeTask ??= DisposeCoreAsync();
        return new ValueTask(_disposeTask);
    }

    private async Task DisposeCoreAsync()
    {
        // The flag is set before the first await, and both commands re-query CanExecute right
        // after.
        _isDisposed = true;
        ConnectCommand.NotifyCanExecuteChanged();
        RestartToUpdateCommand.NotifyCanExecuteChanged();
        _updateCancellation.Cancel();
        _deviceBarTimer?.Stop();
        await CancelReconnectAsync();
        await StopPortWatchAsync();
        if (_link != null || _protocol != null || _sessionCancellation != null)
            await TearDownSessionAsync();
        if (Sitl is not null)
            await Sitl.DisposeAsync();
        // Child view models are disposed last, after the session that feeds them has stopped.
        foreach (IDisposable child in new IDisposable[] { Overview, TelemetryChart, ImuComparison, Outputs, RadioCalibration, CompassCalibration, Setup, Tuning, Tools })
            child.Dispose();
    }

    // ──── 기기 상태줄 ───────────────────────────

    public bool HasWifi => WifiLevel >= 0;
    /// <summary>
    /// WifiLevel −1 means no Wi-Fi (also what an unknown level maps to); level 0 lights one bar and
    /// level 3 lights all four.
    /// </summary>
    public bool WifiBar1 => WifiLevel >= 0;
    public bool WifiBar2 => WifiLevel >= 1;
    public bool WifiBar3 => WifiLevel >= 2;
    public bool WifiBar4 => WifiLevel >= 3;

    /// <summary>기기의 와이파이·배터리를 읽는 곳. 있으면 상태줄을 보이고 2초마다 새로 읽는다.</summary>
    public IDeviceStatusSource? DeviceStatusSource
    {
        // Each assignment stops the old timer. Null hides the bar. A source is read at once, then
        // every 2 seconds on the UI dispatcher at Background priority.
        set
        {
            _deviceStatusSource = value;
            _deviceBarTimer?.Stop();
            _deviceBarTimer = null;
            HasDeviceBar = value is not null;
            if (value is null) return;
            RefreshDeviceBar();
            _deviceBarTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => RefreshDeviceBar());
            _deviceBarTimer.Start();
        }
    }

    private void RefreshDeviceBar()
    {
        if (_deviceStatusSource is not { } source) return;
        DeviceStatus status = source.Read();
        ClockText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        WifiLevel = status.WifiLevel ?? -1;
        // For example, 57 while charging reads "57% 충전 중"; an unknown level shows a dash.
        DeviceBatteryText = status.BatteryPercent is { } percent
            ? $"{percent}%" + (status.IsCharging ? " 충전 중" : string.Empty)
            : "—";
        // Both drone fields show a dash unless connected; battery comes from the bat.remaining
        // channel with no decimals, so 72.6 shows as 73%.
        DroneLinkText = IsConnected && CurrentLinkHealth is not null ? "링크 " + LinkHealthLabel : "링크 —";
        DroneBatteryText = IsConnected && TryGetTelemetry("bat.remaining", out double remaining)
            ? $"기체 {remaining:0}%"
            : "기체 —";
    }

    // ──── 링크 건강 ───────────────────────────

    public bool HasLinkHealth => CurrentLinkHealth is not null;

    /// <summary>
    /// The text is built from the monitor's and protocol's own thresholds, so it follows them;
    /// "0.#" prints 1.5 as 1.5 and 2 as 2.
    /// </summary>
    private static string BuildLinkHealthToolTip() => string.Create(CultureInfo.InvariantCulture,
        $"HEARTBEAT 경과와 최근 {LinkHealthMonitor.Window.TotalSeconds:0}초 동안 버려진 프레임 비율로 판정합니다.\n" +
        $"좋음 — HEARTBEAT가 {LinkHealthMonitor.HeartbeatLateAfter.TotalSeconds:0.#}초 안에 오고 버려진 프레임이 {LinkHealthMonitor.DropWarningPercent:0}% 미만\n" +
        $"경고 — HEARTBEAT가 {LinkHealthMonitor.HeartbeatLateAfter.TotalSeconds:0.#}초 넘게 늦거나 버려진 프레임이 {LinkHealthMonitor.DropWarningPercent:0}% 이상\n" +
        $"끊김 — HEARTBEAT가 {FpgaFcProtocol.HeartbeatTimeout.TotalSeconds:0}초 넘게 없음(FC가 지상국을 보지 못합니다)");

    private static string BuildMetadataSummary(ParameterMetadataTable metadata)
    {
        string firmware = metadata.Firmware is { } fw ? " · FW " + fw : string.Empty;
        // The hash prints as eight uppercase hex digits, for example 0x00AB12CD; a missing
        // firmware or hash part is left out.
        string table = metadata.DeclaredHash is { } hash ? string.Create(CultureInfo.InvariantCulture, $" · 표 0x{hash:X8}") : string.Empty;
        return $"파라미터 설명 {metadata.Describe().Count()}개{firmware}{table}";
    }

    /// <summary>
    /// Serial is the default arm; a rate found by auto-detection replaces the typed rate in the
    /// label.
    /// </summary>
    private string DescribeTarget() => Mode switch
    {
        ConnectionMode.Simulator => "가상 기체",
        ConnectionMode.Tcp => $"{TcpHost.Trim()}:{TcpPort.Trim()}",
        ConnectionMode.Udp => $"UDP :{UdpPort.Trim()}",
        _ => _autoBaudResult is { } baud ? $"{SerialPort} @ {baud} bps(자동 감지)" : $"{SerialPort} @ {SerialBaudRate.Trim()} bps",
    };

    // ──── 포트와 링크 ───────────────────────────

    /// <summary>직렬 포트를 다시 찾아 목록에 반영한다. 손으로 누른 새로 고침이면 FC 포트를 먼저 고른다.</summary>
    private async Task ScanPortsAsync(CancellationToken cancellationToken, bool trigger = false)
    {
        // Does nothing when serial is unusable here or after disposal.
        if (!CanUseSerial || IsDisposed) return;
        IReadOnlyList<LinkEndpoint> endpoints;
        try
        {
            // Any failure except cancellation goes to PortStatusText and ends the scan;
            // cancellation propagates.
            endpoints = await _linkFactory.DiscoverAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await Dispatcher.UIThread.InvokeAsync(() => PortStatusText = "직렬 포트 목록을 읽지 못했습니다: " + exception.Message);
            return;
        }

        IReadOnlyList<LinkEndpoint> serial = endpoints.Where(e => e.Kind == LinkKind.Serial).ToList();
        await Dispatcher.UIThread.InvokeAsync(() => ApplyPortScan(serial, trigger));
    }

    private async Task<ILink> OpenLinkAsync(CancellationToken cancellationToken)
    {
        // TCP and UDP links open directly and skip the bootloader wrapper that serial links get.
        if (Mode == ConnectionMode.Tcp)
            return await TcpLink.ConnectAsync(TcpHost.Trim(), ParsePort(TcpPort, "TCP"), cancellationToken);
        if (Mode == ConnectionMode.Udp)
            return UdpLink.Listen(ParsePort(UdpPort, "UDP"));

        string port = SerialPort.Trim();
        if (port.Length == 0)
            throw new LinkOpenException("직렬 포트를 고르세요.");

        // Cleared before probing, so a failed or manual attempt never labels itself with an old
        // detected rate.
        _autoBaudResult = null;
        int baudRate;
        if (BaudProbe.IsAuto(SerialBaudRate))
        {
            StatusText = port + " 보레이트를 찾는 중…";
            // BaudProbe opens trial links at each candidate rate through the same factory;
            // Progress posts each rate back to the captured context, and null means no rate
            // produced MAVLink.
            int? found = await BaudProbe.DetectAsync(
                (rate, token) => _linkFactory.OpenAsync(new LinkEndpoint(LinkKind.Serial, port, rate, port), token),
                progress: new Progress<int>(rate => StatusText = $"{port} 보레이트를 찾는 중… {rate} bps"),
                cancellationToken: cancellationToken);
            baudRate = found ?? throw new LinkOpenException(
                port + "에서 어느 보레이트로도 MAVLink를 받지 못했습니다. FC가 켜져 있는지 확인하거나 보레이트를 직접 고르세요.");
            _autoBaudResult = baudRate.ToString(CultureInfo.InvariantCulture);
        }
        else if (!int.TryParse(SerialBaudRate.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out baudRate) || baudRate <= 0)
        {
            // NumberStyles.None accepts digits only: 57600 parses, while +57600 and 57,600 are
            // rejected, and 0 fails the positive check.
            throw new LinkOpenException($"보레이트 '{SerialBaudRate}'를 숫자로 읽을 수 없습니다.");
        }

        ILink link = await _linkFactory.OpenAsync(new LinkEndpoint(LinkKind.Serial, port, baudRate, port), cancellationToken);
        // Serial links are wrapped for bootloader detection.
        return WrapForBootloaderDetection(link);
    }

    /// <summary>
    /// Trimmed digits in 1..65535 pass, so " 5760 " gives 5760; 0 or 65536 throws with the field
    /// kind in the message.
    /// </summary>
    private static int ParsePort(string text, string kind) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port is > 0 and <= 65535
            ? port
            : throw new LinkOpenException($"{kind} 포트 '{text}'가 올바르지 않습니다. 1~65535 사이 숫자를 적으세요.");

    // ──── 텔레메트리 ───────────────────────────

    /// <summary>머리(head)가 고르는 화면 갱신 주기. 그 사이에 온 값은 모아 한 번에 반영한다.</summary>
    public TimeSpan TelemetryRefreshInterval
    {
        set => _telemetryRefreshInterval = value;
    }

    /// <summary>
    /// Within ScrollIdleAfter of the last scroll the scrolling interval applies; Interlocked reads
    /// the 64-bit tick atomically.
    /// </summary>
    private TimeSpan CurrentTelemetryRefreshInterval =>
        Environment.TickCount64 - Interlocked.Read(ref _lastScrollActivity) < (long)ScrollIdleAfter.TotalMilliseconds
            ? ScrollingTelemetryRefreshInterval
            : _telemetryRefreshInterval;

    private async Task PumpTelemetryAsync(CancellationToken cancellationToken)
    {
        if (_protocol is not { } protocol) return;
        var pending = new List<TelemetrySample>();
        // flushedAt starts when the pump starts, so the first batch waits one full interval.
        long flushedAt = Environment.TickCount64;
        try
        {
            await foreach (TelemetrySample sample in protocol.ReadTelemetryAsync(cancellationToken))
            {
                pending.Add(sample);
                // A batch is cut only when a sample arrives after the interval: at 100 ms with
                // samples at 0, 40, 90 and 130 ms, the fourth flushes all four. Samples still
                // pending when the stream ends are not applied.
                if (Environment.TickCount64 - flushedAt < (long)CurrentTelemetryRefreshInterval.TotalMilliseconds) continue;
                // Copied out, so the list can be reused while the UI works on the batch.
                TelemetrySample[] batch = pending.ToArray();
                pending.Clear();
                flushedAt = Environment.TickCount64;
                // Awaiting the UI invoke holds the reader until the batch is applied, so a slow UI
                // slows reading instead of queueing work.
                await Dispatcher.UIThread.InvokeAsync(() => ApplyTelemetryBatch(batch, cancellationToken));
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>모인 값을 행·그룹·그래프·기록에 반영한다. 파라미터를 읽는 동안은 행 표시를 멈췄다가 끝나면 한 번에 맞춘다.</summary>
    private void ApplyTelemetryBatch(IReadOnlyList<TelemetrySample> batch, CancellationToken cancellationToken)
    {
        // A batch queued before cancellation but run after it is dropped.
        if (cancellationToken.IsCancellationRequested) return;
        bool live = !IsParameterReading;
        // While parameters load, rows update without display notifications; the first batch after
        // loading ends refreshes every row once.
        if (live && !_telemetryRowsLive)
        {
            foreach (TelemetryRowViewModel row in Telemetry) row.RefreshDisplay();
        }
        _telemetryRowsLive = live;
        // Display notifications also need the telemetry tab view to allow them.
        bool notifyDisplay = live && TelemetryTabView.ShouldUpdate();

        foreach (TelemetrySample sample in batch)
        {
            if (!_telemetryByChannel.TryGetValue(sample.Channel, out TelemetryRowViewModel? row))
                row = AddTelemetryRow(sample.Channel);
            row.Update(sample, notifyDisplay);
            // The recorder and TelemetryApplied receive every sample, live or not.
            _telemetryRecorder.Add(sample);
            TelemetryApplied?.Invoke(sample);
        }

        if (IsTelemetryRecording) RefreshTelemetryRecordingStatus();
        TelemetryBatchApplied?.Invoke();
    }

    private TelemetryRowViewModel AddTelemetryRow(string channel)
    {
        // IsCharted starts from the chart's current channels, and the row's toggle calls back into
        // the chart.
        var row = new TelemetryRowViewModel(channel, TelemetryLayout.ItemOf(channel).Title, TelemetryChart.ToggleChannel)
        {
            IsCharted = TelemetryChart.Contains(channel),
        };
        _telemetryByChannel.Add(channel, row);
        Telemetry.Add(row);

        TelemetryGroupInfo info = TelemetryLayout.GroupOf(channel);
        TelemetryGroupViewModel? group = TelemetryGroups.FirstOrDefault(g => g.Info.Key == info.Key);
        if (group is null)
        {
            group = new TelemetryGroupViewModel(info);
            // Stops at the first group with a larger Order, so equal orders keep arrival order:
            // with orders 1, 3, 3, 5, a new 3 goes to index 3.
            int index = 0;
            while (index < TelemetryGroups.Count && TelemetryGroups[index].Info.Order <= info.Order) index++;
            TelemetryGroups.Insert(index, group);
        }
        group.Insert(row, TelemetryLayout.ItemOf(channel).Module);
        group.ApplyFilter(TelemetryFilter.Trim());
        return row;
    }

    // ──── 기체 상태 ───────────────────────────

    /// <summary>HEARTBEAT·시동·펌웨어 판·링크 건강을 주기적으로 옮기고, 링크가 닫히거나 침묵하면 끊김으로 처리한다.
    /// 상태 텍스트는 연결될 때 따로 펌프한다(InitializeStatusText).</summary>
    private async Task PumpStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                bool stop = false;
                // stop is assigned inside the UI callback; awaiting the invoke makes it ready to
                // read on the next line.
                await Dispatcher.UIThread.InvokeAsync(() => stop = ApplyVehicleStatus(cancellationToken));
                if (stop) return;
                // The delay follows each pass, so a cycle is 250 ms plus the UI work.
                await Task.Delay(StatusPollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>한 번 옮긴다. 링크를 잃어 세션을 끝내면 true.</summary>
    private bool ApplyVehicleStatus(CancellationToken cancellationToken)
    {
        // Returning true stops PumpStatusAsync; a disconnect here ends polling without link-lost
        // handling.
        if (cancellationToken.IsCancellationRequested || !IsConnected) return true;
        if (_protocol is not FpgaFcProtocol fc)
        {
            // 시뮬레이터는 늘 응답한다.
            IsVehicleAlive = true;
            return false;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset? heartbeat = fc.LastHeartbeat;
        // A missing heartbeat counts as not alive; otherwise it must be younger than
        // HeartbeatTimeout.
        IsVehicleAlive = heartbeat is { } at && now - at < FpgaFcProtocol.HeartbeatTimeout;
        IsArmed = fc.IsArmed;
        if (fc.FirmwareVersion is { } version)
        {
            FirmwareProtocolRevision = version.ProtocolRevision;
            // A product id of 0 becomes null.
            FcProductId = version.ProductId == 0 ? null : version.ProductId;
        }

        // LinkQualityText prints the totals with group separators, for example 12,345.
        UpdateLinkHealth(now, heartbeat, fc.AcceptedFrames, fc.DroppedFrames);
        LinkQualityText = string.Create(CultureInfo.InvariantCulture, $"프레임 {fc.AcceptedFrames:N0}개 · 버림 {fc.DroppedFrames:N0}개");

        // A closed link ends the session unless link watching is paused; HandleLinkLostAsync is
        // started without awaiting and the loop stops.
        if (fc.IsLinkClosed && !IsLinkWatchPaused)
        {
            _ = HandleLinkLostAsync("링크가 닫혔습니다.", linkPresumedDead: true);
            return true;
        }

        // A message from CheckLinkSilence becomes the link-lost reason.
        if (CheckLinkSilence(fc, now) is { } silence)
        {
            _ = HandleLinkLostAsync(silence);
            return true;
        }

        return false;
    }

    // ──── 파라미터: 플래시 저장과 공장 초기화 ───────────────────────────

    [RelayCommand(CanExecute = nameof(CanSaveToFlash))]
    private async Task SaveToFlashAsync(CancellationToken cancellationToken)
    {
        if (_protocol is not { } protocol) return;
        // The count is taken first so the message can still report it after ClearUnsavedFlash.
        int count = UnsavedFlashCount;
        IsBusy = true;
        AlertText = string.Empty;
        ProgressText = "플래시에 저장하는 중…";
        try
        {
            await protocol.SaveParametersAsync(cancellationToken);
            // Unsaved marks clear only after a successful save; failure or cancellation leaves
            // them.
            ClearUnsavedFlash();
            ProgressText = $"값 {count}개를 플래시에 저장했습니다. 재부팅해도 유지됩니다.";
        }
        catch (Exception ex) when (ex is FpgaFcProtocolException or InvalidOperationException)
        {
            AlertText = "플래시에 저장하지 못했습니다: " + ex.Message;
            ProgressText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            ProgressText = "플래시 저장을 취소했습니다.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The reset has two steps: the request sets IsFactoryResetConfirming, which enables confirm,
    /// and confirm also requires a disarmed vehicle.
    /// </summary>
    private bool CanRequestFactoryReset => IsConnected && !IsBusy && HasParameters && !IsParameterSetIncomplete && !IsFactoryResetConfirming;

    private bool CanConfirmFactoryReset => IsConnected && !IsBusy && HasParameters && !IsParameterSetIncomplete && !IsArmed && IsFactoryResetConfirming;

    [RelayCommand(CanExecute = nameof(CanRequestFactoryReset))]
    private void RequestFactoryReset()
    {
        // Arming is checked here at click time, since the request guard does not look at IsArmed.
        if (IsArmedNow) { AlertText = FactoryResetArmedMessage; return; }
        AlertText = string.Empty;
        IsFactoryResetConfirming = true;
    }

    [RelayCommand]
    private void CancelFactoryReset() => IsFactoryResetConfirming = false;

    /// <summary>기본값을 아는 파라미터를 하나씩 기본값으로 쓴다. 보정값은 KeepCalibrationOnReset이 켜져 있으면 그대로 둔다.</summary>
    [RelayCommand(CanExecute = nameof(CanConfirmFactoryReset))]
    private async Task ConfirmFactoryResetAsync()
    {
        // The confirm state is dropped first, so every exit below, including the early returns,
        // closes the prompt.
        IsFactoryResetConfirming = false;
        if (_protocol is not { } protocol) return;
        if (IsArmedNow) { AlertText = FactoryResetArmedMessage; return; }

        // The plan compares each parameter's descriptor and current value; KeepCalibrationOnReset
        // decides whether calibration values join the changes.
        ParameterResetPlan plan = ParameterFactoryReset.Plan(_allParameters.Select(r => (r.Descriptor, r.Value)).ToList(), KeepCalibrationOnReset);
        string kept = FactoryResetKeptText(plan);
        if (plan.Changes.Count == 0)
        {
            ProgressText = "바꿀 값이 없습니다 — 기본값을 아는 값은 모두 기본값입니다." + kept;
            return;
        }

        IsBusy = true;
        AlertText = string.Empty;
        int written = 0;
        try
        {
            foreach (ParameterChange change in plan.Changes)
            {
                ParameterRowViewModel row = _parameterByName[change.Name];
                ProgressText = $"기본값으로 되돌리는 중 {written + 1}/{plan.Changes.Count}: {row.Name}";
                // Writes cannot be cancelled once started; the row takes the value read back from
                // the FC.
                ParameterReading reading = await protocol.WriteParameterAsync(row.Descriptor, change.Restored, CancellationToken.None);
                row.ApplyWriteResult(change.Restored, reading.Value);
                // Each restored value is marked unsaved, so a later flash save counts and clears
                // it.
                MarkUnsavedToFlash(row.Name);
                written++;
            }
            // The volatile-memory hint appears only when the protocol needs an explicit save.
            ProgressText = $"{written}개를 기본값으로 되돌렸습니다.{kept}"
                + (protocol.SupportsExplicitSave ? " 아직 휘발성 메모리에만 있습니다 — 플래시 저장을 눌러야 유지됩니다." : string.Empty);
        }
        catch (Exception ex) when (ex is FpgaFcProtocolException or InvalidOperationException)
        {
            // Reports partial progress: with 12 changes and a failure on the fifth write, 4 of 12
            // were restored; other exception types propagate after IsBusy clears.
            AlertText = $"{plan.Changes.Count}개 중 {written}개를 되돌리고 멈췄습니다. 원인: {ex.Message}";
            ProgressText = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>초기화가 그대로 둔 값 — 보정값, 체결 방향, 보드가 고르는 값, 읽기 전용 값, 기본값을 모르는 값.</summary>
    private static string FactoryResetKeptText(ParameterResetPlan plan)
    {
        var notes = new List<string>();
        void Note(IReadOnlyList<string> names, string what)
        {
            // At most six names are listed before an ellipsis, so eight kept calibration values
            // show the count 8 and the first six names.
            if (names.Count > 0) notes.Add($"{what} {names.Count}개({string.Join(", ", names.Take(6))}{(names.Count > 6 ? " …" : string.Empty)})");
        }
        Note(plan.KeptCalibration, "보정값");
        Note(plan.KeptMounting, "체결 방향");
        Note(plan.KeptBoardDefault, "보드가 고르는 값");
        Note(plan.SkippedReadOnly, "읽기 전용 값");
        Note(plan.NotInTable, "기본값을 모르는 값");
        // The result is empty when nothing was kept; otherwise it starts with a space so it can be
        // appended to a sentence.
        return notes.Count > 0 ? " 그대로 둔 값: " + string.Join(", ", notes) + "." : string.Empty;
    }

    private void NotifyFactoryResetCommands()
    {
        RequestFactoryResetCommand.NotifyCanExecuteChanged();
        ConfirmFactoryResetCommand.NotifyCanExecuteChanged();
    }
}
