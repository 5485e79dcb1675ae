/*
 * Runs the connection session of the main view model and the parameter list that the session
 * fills. OpenSessionAsync tears down any leftover session, opens a link or the simulator, starts
 * the protocol and the telemetry and status pumps. On non-UDP FPGA links that are not MAVLink-only
 * serial ports, it also starts a watch for a flight controller sitting in its bootloader. The
 * fields _link, _protocol, _sessionCancellation and _bootloaderDetector are shared across these
 * steps. The CancellationTokenSource instance identifies the current session, so late callbacks
 * can tell whether their session is still the live one. Link loss, manual disconnect and the
 * bootloader handoff all go through DisconnectCoreAsync, which tears the session down and resets
 * the vehicle state.
 */
namespace Fenbetix.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Fenbetix.Abstractions.Files;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Abstractions.Updates;
using Fenbetix.Core;
using Fenbetix.Core.Firmware;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;
using Fenbetix.Core.Simulation;
using Fenbetix.ViewModels.Sitl;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Returns the bootloader flags to their idle state and sets the upload start back to
    /// Application. OpenSessionAsync calls this before every session, and AfterBootloaderUpload
    /// calls it once an upload has passed the flash-writing stage.
    /// </summary>
    private void ClearBootloaderDetection()
    {
        IsBootloaderDetected = false;
        BootloaderNotice = string.Empty;
        _bootloaderUploadStart = FirmwareUploadStart.Application;
    }

    /// <summary>
    /// Creates a fresh detector for each wrapped link and replaces the previous one in
    /// _bootloaderDetector. OpenSessionAsync later reads that field to start
    /// WatchForBootloaderAsync on the same detector that sees this link's bytes.
    /// </summary>
    private ILink WrapForBootloaderDetection(ILink link)
    {
        var detector = new BootloaderDetector();
        _bootloaderDetector = detector;
        return new BootloaderSniffingLink(link, detector);
    }

    /// <summary>하트비트가 오거나 링크가 닫히면 감시를 멈추고, 부트로더가 보이면 UI 스레드에서 처리한다.</summary>
    private async Task WatchForBootloaderAsync(
        FpgaFcProtocol protocol,
        BootloaderDetector detector,
        CancellationTokenSource session)
    {
        // Polls every 50 ms. When the session token is cancelled, Task.Delay throws, and the empty
        // catch below turns that into a quiet exit.
        CancellationToken token = session.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // This check runs before the detection check, so once any heartbeat has arrived
                // the link is treated as a normal FC and a later bootloader signal is ignored.
                if (protocol.LastHeartbeat.HasValue || protocol.IsLinkClosed)
                {
                    detector.Stop();
                    return;
                }

                if (detector.IsDetected)
                {
                    BootloaderState state = detector.State;
                    // Captures the state in a local before posting, so the UI handler sees the
                    // state at detection time. The session is passed along so the handler can
                    // verify it is still current.
                    Dispatcher.UIThread.Post(() => _ = OnBootloaderDetectedAsync(state, session));
                    return;
                }

                await Task.Delay(TimeSpan.FromMilliseconds(50), token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task OnBootloaderDetectedAsync(BootloaderState state, CancellationTokenSource session)
    {
        // Between the post and this run the user may have disconnected or reconnected. The
        // reference check on the CTS makes sure only the session that saw the bootloader gets torn
        // down.
        if (!IsConnected || IsDisposed || !ReferenceEquals(_sessionCancellation, session))
        {
            return;
        }

        // Captures the port before awaiting the disconnect, so the notice and the restored
        // selection name the port where the bootloader was seen.
        string port = SerialPort;
        await DisconnectCoreAsync();
        // Picks the upload start from the detected state. AfterBootloaderUpload later switches it
        // back to Application.
        _bootloaderUploadStart = BootloaderDetector.StartFor(state);
        IsBootloaderDetected = true;
        StatusText = "연결되지 않음 — " + port + "의 FC가 부트로더에 있습니다";
        // Only the Banner state adds the warning about the automatic boot into the previous
        // firmware after 8 seconds. Every other state gets the shorter text.
        BootloaderNotice = state == BootloaderState.Banner
            ? port + "의 FC가 부트로더에 있어 MAVLink 연결을 멈추고 포트를 놓았습니다. 도구 → 펌웨어 업로드에서 build 폴더를 고르고 확인한 뒤 시작하세요. 부트로더가 자동 부팅을 기다리는 중이면 8초 뒤 플래시의 이전 펌웨어로 부팅합니다 — 그 전에 시작하지 못했으면 FC를 리셋한 뒤 다시 연결하세요."
            : port + "의 FC가 부트로더에 있어 MAVLink 연결을 멈추고 포트를 놓았습니다. 도구 → 펌웨어 업로드에서 build 폴더를 고르고 확인한 뒤 시작하세요.";
        _preferredSerialPort = port;
        // Assigns SerialPort only when it differs, which avoids a redundant property change
        // notification.
        if (SerialPort != port)
        {
            SerialPort = port;
        }

        // Opens the firmware upload panel and switches to the Tools tab, so the next step is on
        // screen.
        this.Tools.FirmwareUpload.IsExpanded = true;
        SelectTab(MainTab.Tools);
    }

    private void AfterBootloaderUpload(FirmwareUploadStage? reached)
    {
        // Does nothing unless the upload followed a bootloader detection.
        if (!IsBootloaderDetected)
        {
            return;
        }

        // A null stage, or any stage up to and including WriteFlash, means the FC is treated as
        // still in the bootloader. Detection is kept, but the start is reset to Application. For
        // example, WriteFlash keeps detection, while any stage ordered after it clears everything.
        bool keepDetection = reached is null || reached.Value <= FirmwareUploadStage.WriteFlash;
        if (keepDetection)
        {
            _bootloaderUploadStart = FirmwareUploadStart.Application;
            // The property is raised by its string name because _bootloaderUploadStart is a plain
            // field, not a generated observable property.
            OnPropertyChanged("BootloaderUploadStart");
            return;
        }

        ClearBootloaderDetection();
    }

    /// <summary>
    /// Parameter lookup ignores case, so "roll" and "ROLL" map to the same row.
    /// </summary>
    private readonly Dictionary<string, ParameterRowViewModel> _parameterByName = new(StringComparer.OrdinalIgnoreCase);

    private FirmwareUploadStart _bootloaderUploadStart = FirmwareUploadStart.Application;

    [ObservableProperty]
    private string _bootloaderNotice = string.Empty;

    /// <summary>
    /// Telemetry lookup uses the default string comparer, which is ordinal and case-sensitive,
    /// unlike the parameter map above.
    /// </summary>
    private readonly Dictionary<string, TelemetryRowViewModel> _telemetryByChannel = new();

    [ObservableProperty]
    private string _tcpHost = "127.0.0.1";

    [ObservableProperty]
    private string _tcpPort = "5760";

    [ObservableProperty]
    private string _udpPort = "14550";

    [ObservableProperty]
    private string _serialPort = string.Empty;

    [ObservableProperty]
    private string _serialBaudRate = "115200";

    [ObservableProperty]
    private string _statusText = "연결되지 않음";

    [ObservableProperty]
    private string _alertText = string.Empty;

    [ObservableProperty]
    private string _linkQualityText = string.Empty;

    public ObservableCollection<TelemetryRowViewModel> Telemetry { get; } = new();

    public ObservableCollection<TelemetryGroupViewModel> TelemetryGroups { get; } = new();

    [ObservableProperty]
    private string _telemetryFilter = string.Empty;

    /// <summary>
    /// Holds every parameter row in arrival order. Parameters is only the filtered view that
    /// ApplyParameterFilter rebuilds from this list.
    /// </summary>
    private readonly List<ParameterRowViewModel> _allParameters = new();

    public ObservableCollection<ParameterRowViewModel> Parameters { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterCountText))]
    private string _parameterFilter = string.Empty;

    [ObservableProperty]
    private string _progressText = string.Empty;

    private TimeSpan _telemetryRefreshInterval = DefaultTelemetryRefreshInterval;

    [ObservableProperty]
    private string _clockText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor("WifiBar1", "WifiBar2", "WifiBar3", "WifiBar4", "HasWifi")]
    private int _wifiLevel = -1;

    [ObservableProperty]
    private string _droneLinkText = "링크 —";

    [ObservableProperty]
    private string _deviceBatteryText = "—";

    [ObservableProperty]
    private string _droneBatteryText = "기체 —";

    [ObservableProperty]
    private bool _keepCalibrationOnReset = true;

    public ObservableCollection<GcsNotice> GcsNotices { get; } = new();

    [ObservableProperty]
    private string _alertTimeText = string.Empty;

    private bool _telemetryRowsLive = true;

    private readonly LinkHealthMonitor _linkHealth = new();

    [ObservableProperty]
    private string _linkHealthDetail = string.Empty;

    private readonly LinkSilenceWatchdog _silenceWatchdog = new();

    /// <summary>
    /// Both silence timeouts are internal and settable, starting from the watchdog's own constants.
    /// </summary>
    internal TimeSpan LinkSilenceTimeout { get; set; } = LinkSilenceWatchdog.DefaultTimeout;

    internal TimeSpan SlowLinkSilenceTimeout { get; set; } = LinkSilenceWatchdog.SlowLinkTimeout;

    private string _connectedSerialPort = string.Empty;

    [ObservableProperty]
    private string _parameterDetailsNotice = string.Empty;

    [ObservableProperty]
    private string _loadedFileName = string.Empty;

    public ObservableCollection<ParameterTreeNodeViewModel> ParameterTreeRoots { get; } = new();

    public ObservableCollection<SerialPortChoice> DiscoveredPorts { get; } = new();

    [ObservableProperty]
    private string _portStatusText = string.Empty;

    /// <summary>
    /// OpenSessionAsync sets this at each connect. HandleLinkLostAsync subtracts it from the
    /// current time to learn how long the session lasted.
    /// </summary>
    private DateTimeOffset _connectedAt = DateTimeOffset.UtcNow;

    private string _reconnectSerialPort = string.Empty;

    private IReadOnlyList<string> _serialDeviceHistory = Array.Empty<string>();

    [ObservableProperty]
    private ShellLayoutSettings _shellLayout = ShellLayoutSettings.Default;

    public ObservableCollection<FcStatusTextLogItem> StatusTextLogs { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor("LatestWarningBrush")]
    private string _latestWarningText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor("LatestWarningBrush")]
    private byte _latestWarningSeverity = 4;

    private readonly TelemetryRecorder _telemetryRecorder = new(1_000_000);

    [ObservableProperty]
    private string _telemetryRecordingText = string.Empty;

    /// <summary>
    /// Names written to the FC but not yet saved to flash. The case-insensitive sorted set
    /// collapses duplicate writes of the same name into one entry.
    /// </summary>
    private readonly SortedSet<string> _unsavedToFlash = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private string _unsavedFlashLostNotice = string.Empty;

    private readonly CancellationTokenSource _updateCancellation = new();

    [ObservableProperty]
    private string _updateStatusText = string.Empty;

    /// <summary>
    /// The order here matters. CanUseSerial is known before the mode fallback, every child view
    /// model receives this instance, and ApplySavedSettings and StartPortWatch run only after all
    /// children and Sitl are assigned.
    /// </summary>
    public MainViewModel(
        ILinkFactory linkFactory,
        ParameterMetadataTable metadata,
        IAppUpdater? updater = null,
        AppSettingsStore? settings = null,
        ISitlHost? sitlHost = null)
    {
        _linkFactory = linkFactory;
        _settings = settings;
        _metadata = metadata;
        _updater = updater;
        // For example, a supported updater reporting version 1.2.0 yields "v1.2.0". Without an
        // updater, or with an unsupported one or an empty version, the development label is shown.
        VersionText = updater is { IsSupported: true } && !string.IsNullOrEmpty(updater.CurrentVersion)
            ? "v" + updater.CurrentVersion
            : "개발 실행";
        CanUseSerial = linkFactory.Supports(LinkKind.Serial);
        // When serial is unavailable and the current mode is Serial, TCP is chosen instead, so the
        // mode never names a link kind the factory cannot open.
        if (!CanUseSerial && Mode == ConnectionMode.Serial)
        {
            Mode = ConnectionMode.Tcp;
        }

        MetadataSummary = BuildMetadataSummary(metadata);
        InitializeUpdateGuards();
        ImuComparison = new ImuComparisonViewModel(this);
        ImuCalibration = new ImuCalibrationViewModel(this);
        Outputs = new OutputsViewModel(this);
        RadioCalibration = new RadioCalibrationViewModel(this);
        CompassCalibration = new CompassCalibrationViewModel(this);
        this.Setup = new SetupViewModel(this);
        this.Tuning = new TuningViewModel(this);
        this.Tools = new ToolsViewModel(this);
        Overview = new OverviewViewModel(this);
        Navigation = new NavigationViewModel(this);
        TelemetryChart = new TelemetryChartViewModel(this);
        InitializeStatusText();
        this.Sitl = sitlHost is { IsAvailable: true } ? new SitlViewModel(this, sitlHost) : null;
        ApplySavedSettings();
        StartPortWatch();
    }

    public OverviewViewModel Overview { get; }

    public NavigationViewModel Navigation { get; }

    public TelemetryChartViewModel TelemetryChart { get; }

    public ImuComparisonViewModel ImuComparison { get; }

    public ImuCalibrationViewModel ImuCalibration { get; }

    public OutputsViewModel Outputs { get; }

    public RadioCalibrationViewModel RadioCalibration { get; }

    public CompassCalibrationViewModel CompassCalibration { get; }

    public SetupViewModel Setup { get; }

    public TuningViewModel Tuning { get; }

    public ToolsViewModel Tools { get; }

    public bool CanUseSerial { get; }

    public bool IsDisconnected => !IsConnected;

    public ConnectionStatusKind ConnectionStatus =>
        ConnectionStatusJudge.Determine(IsConnected, IsVehicleAlive, IsReconnecting, IsArmed);

    /// <summary>
    /// Any status kind not listed falls back to the disconnected text.
    /// </summary>
    public string ConnectionStatusText => ConnectionStatus switch
    {
        ConnectionStatusKind.Reconnecting => "재연결 중",
        ConnectionStatusKind.Disconnected => "연결 안 됨",
        ConnectionStatusKind.NoResponse => "FC 응답 없음",
        ConnectionStatusKind.Armed => "시동됨",
        ConnectionStatusKind.Connected => "연결됨",
        _ => "연결 안 됨",
    };

    public bool IsStatusDisconnected => ConnectionStatus == ConnectionStatusKind.Disconnected;

    public bool IsStatusConnected => ConnectionStatus == ConnectionStatusKind.Connected;

    public bool IsStatusNoResponse => ConnectionStatus == ConnectionStatusKind.NoResponse;

    public bool IsStatusReconnecting => ConnectionStatus == ConnectionStatusKind.Reconnecting;

    public bool IsStatusArmed => ConnectionStatus == ConnectionStatusKind.Armed;

    public string MetadataSummary { get; }

    public string ParameterCountText
    {
        get
        {
            // An empty parameter list shows no count. Otherwise, 120 rows visible out of 300 gives
            // "120 / 300개", and all 300 visible gives "300개".
            if (_allParameters.Count == 0)
            {
                return string.Empty;
            }

            return Parameters.Count != _allParameters.Count
                ? $"{Parameters.Count} / {_allParameters.Count}개"
                : $"{_allParameters.Count}개";
        }
    }

    /// <summary>
    /// Empties the full list and the name map first, then rebuilds the tree and the filtered view
    /// so both come out empty. Command states and HasParameters are refreshed afterwards.
    /// </summary>
    private void ClearParameters()
    {
        _allParameters.Clear();
        _parameterByName.Clear();
        LoadedFileName = string.Empty;
        RebuildParameterTree();
        ApplyParameterFilter();
        ExportParametersCommand.NotifyCanExecuteChanged();
        NotifyRestoreCommands();
        NotifyPendingEdits();
        ApplyFileCommand.NotifyCanExecuteChanged();
        ProgressText = string.Empty;
        OnPropertyChanged("HasParameters");
    }

    public IFileDialogs? FileDialogs
    {
        get => _fileDialogs;
        set
        {
            // Export, telemetry save and restore all depend on dialogs being present, so their
            // CanExecute is re-evaluated whenever this changes.
            _fileDialogs = value;
            ExportParametersCommand.NotifyCanExecuteChanged();
            SaveTelemetryRecordingCommand.NotifyCanExecuteChanged();
            NotifyRestoreCommands();
        }
    }

    public KnownParameterTable? FcParameterTable { get; private set; }

    private bool CanExportParameters => _allParameters.Count > 0 && FileDialogs != null;

    /// <summary>받은 파라미터 전체를 파일로 저장한다. 빠진 값이 있으면 저장하지 않는다.</summary>
    [RelayCommand(CanExecute = nameof(CanExportParameters))]
    private async Task ExportParametersAsync(CancellationToken cancellationToken)
    {
        // Reads the dialogs once, so a later change to FileDialogs cannot affect this save.
        IFileDialogs? dialogs = FileDialogs;
        if (dialogs == null)
        {
            return;
        }

        // Refuses to write a partial set, because a backup with missing values cannot be restored
        // in full.
        if (IsParameterSetIncomplete)
        {
            AlertText = "파라미터를 다 받지 못해 저장하지 않습니다(빠진 값이 있는 백업은 믿을 수 없습니다). 다시 읽기를 한 뒤 저장하세요.";
            return;
        }

        // The same timestamp goes into the file content and the suggested file name.
        DateTimeOffset now = DateTimeOffset.Now;
        IEnumerable<ParameterReading> readings = _allParameters.Select(row => row.ToReading());
        IAppUpdater? updater = _updater;
        // The version is empty when the updater is missing or unsupported. The metadata table hash
        // is always included.
        string content = ParameterFile.Format(
            readings,
            updater is { IsSupported: true } ? updater.CurrentVersion : string.Empty,
            _metadata.ComputeTableHash(),
            now);
        try
        {
            string? path = await dialogs.SaveTextAsync(
                "파라미터 저장",
                ParameterFile.SuggestFileName(now),
                "파라미터 파일",
                ".param",
                content,
                cancellationToken);
            // A null path means the dialog produced no file, so no progress message is shown.
            if (path != null)
            {
                ProgressText = $"파라미터 {_allParameters.Count}개를 {path}에 저장했습니다.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AlertText = "파라미터 파일을 저장하지 못했습니다: " + ex.Message;
        }
    }

    private void ApplyParameterFilter()
    {
        ApplyParameterFilter(onlyModified: false);
    }

    /// <summary>
    /// Rebuilds Parameters from scratch in _allParameters order. A row must match the name terms
    /// and the selected tree node, be modified when onlyModified is set, and differ when
    /// ShowDifferencesOnly is on.
    /// </summary>
    private void ApplyParameterFilter(bool onlyModified)
    {
        string[] terms = ParameterNameFilter.Parse(ParameterFilter);
        Parameters.Clear();
        foreach (ParameterRowViewModel row in _allParameters)
        {
            if (!ParameterNameFilter.Matches(row.Name, row.Group, terms, row.SearchText) || !InSelectedTreeNode(row.Name))
            {
                continue;
            }

            if (onlyModified && !row.IsModified)
            {
                continue;
            }

            if (ShowDifferencesOnly && !IsDifferent(row))
            {
                continue;
            }

            Parameters.Add(row);
        }

        // The count text depends on both lists, so it is raised after every rebuild.
        OnPropertyChanged(nameof(ParameterCountText));
    }

    private bool CanConnect => IsDisconnected && !IsFirmwareUploading && !IsReconnecting && !IsDisposed;

    /// <summary>
    /// 새 세션을 시작할 때 지난 세션이 남겨 둔 텔레메트리와 파라미터를 비운다. 옛 파라미터가 남아 있으면
    /// 새 세션의 자동 읽기 결과와 섞인다.
    /// </summary>
    private void ClearPreviousSessionValues()
    {
        _telemetryByChannel.Clear();
        this.Telemetry.Clear();
        this.TelemetryGroups.Clear();
        ClearParameters();
    }

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // A manual connect restarts the reconnect attempt count from zero.
        _reconnectAttempt = 0;
        string? failure = await OpenSessionAsync(reconnecting: false, cancellationToken);
        if (failure != null)
        {
            StatusText = "연결되지 않음";
            AlertText = failure;
        }
    }

    /// <summary>세션 하나를 연다. 알려진 연결 실패는 던지지 않고 그 문구를 돌려주며, 취소와 그 밖의 예외는
    /// 정리한 뒤 다시 던진다.</summary>
    private async Task<string?> OpenSessionAsync(bool reconnecting, CancellationToken cancellationToken)
    {
        if (IsDisposed)
        {
            // Returns a message instead of throwing, so the caller shows it like any other known
            // failure.
            return "앱을 닫는 중입니다.";
        }

        // Only a fresh connect clears the alert, status and old values. A reconnect keeps them
        // visible until the new session has actually started.
        if (!reconnecting)
        {
            AlertText = string.Empty;
            StatusText = "연결 중…";
            ClearPreviousSessionValues();
        }

        ClearBootloaderDetection();

        // Any remnant of an earlier session is torn down before new state is created.
        if (_link != null || _protocol != null || _sessionCancellation != null)
        {
            await TearDownSessionAsync();
        }

        try
        {
            // Each session gets its own CTS. Its identity is what OnBootloaderDetectedAsync
            // compares against.
            _sessionCancellation = new CancellationTokenSource();
            CancellationToken token = _sessionCancellation.Token;

            if (Mode == ConnectionMode.Simulator)
            {
                // The simulator has no link; the protocol runs over NullLink and _link stays null.
                _protocol = new SimulatedProtocol(_metadata);
                _link = null;
                await _protocol.StartAsync(NullLink.Instance, token);
            }
            else
            {
                // Opening the link honours the caller's token, while the protocol below runs on
                // the session token.
                ILink link = await OpenLinkAsync(cancellationToken);
                _link = link;
                // Parameter transfer uses the slow-link setting when the serial port is
                // MAVLink-only.
                var protocol = new FpgaFcProtocol(_metadata)
                {
                    ParameterFtpSlowLink = IsMavlinkOnlySerialPort(),
                };

                // _link is already assigned when this call runs, so a failure here still lets
                // TearDownSessionAsync close the link. _protocol is assigned only after the start
                // succeeds.
                await protocol.StartAsync(_link, token);
                _protocol = protocol;
            }

            if (reconnecting)
            {
                // 옛 연결이 잠깐 본 값이 이번 연결의 목록 사이에 섞이지 않게 한다.
                ClearPreviousSessionValues();
            }

            // 자동 읽기를 먼저 걸고 접속 완료(IsConnected)를 올린다.
            ArmAutoParameterRead();
            ResetLinkHealth();
            ResetUnsavedFlashForNewSession();
            IsConnected = true;
            _connectedAt = DateTimeOffset.UtcNow;
            ResetLinkWatch(reconnecting);
            RememberConnection();
            StatusText = $"{_protocol.Name} — {DescribeTarget()}";
            // The pumps observe the session token themselves. Task.Run gets CancellationToken.None
            // so that an already-cancelled token cannot stop the task from starting at all.
            _telemetryPump = Task.Run(() => PumpTelemetryAsync(token), CancellationToken.None);
            _statusPump = Task.Run(() => PumpStatusAsync(token), CancellationToken.None);
            // Bootloader handling requires an actual non-UDP link on a port that is not
            // MAVLink-only. The simulator never qualifies, because its _link is null.
            if (_protocol is FpgaFcProtocol fpgaProtocol
                && _link is { } linkForDetection
                && linkForDetection is not UdpLink
                && !IsMavlinkOnlySerialPort())
            {
                // The detector exists only if the link was wrapped for bootloader detection; when
                // it is null, the USB console switch still runs but no watch starts.
                BootloaderDetector? detector = _bootloaderDetector;
                _usbConsoleSwitch = SwitchUsbConsoleIfNeededAsync(
                    fpgaProtocol,
                    linkForDetection,
                    detector,
                    token);
                if (detector != null
                    && _sessionCancellation is { } detectionSession)
                {
                    _bootloaderWatch = WatchForBootloaderAsync(fpgaProtocol, detector, detectionSession);
                }
            }
            else if (_protocol is FpgaFcProtocol mavlinkOnly && IsMavlinkOnlySerialPort())
            {
                // A MAVLink-only serial port gets a radio UART hint instead, started without
                // awaiting.
                _ = HintRadioUartAsync(mavlinkOnly, token);
            }
            return null;
        }
        catch (Exception ex) when (ex is LinkOpenException
            or FpgaFcProtocolException
            or IOException
            or SocketException
            or ObjectDisposedException
            or TimeoutException)
        {
            await TearDownSessionAsync();
            return ex.Message;
        }
        catch (OperationCanceledException)
        {
            await TearDownSessionAsync();
            throw;
        }
        catch
        {
            await TearDownSessionAsync();
            throw;
        }
    }

    /// <summary>연결이 끊겼을 때 세션을 정리하고, 재연결 정책이 허락하면 재연결을 시작한다.
    /// <paramref name="linkPresumedDead"/>는 링크가 죽었다고 확정된 경로에서만 켠다.</summary>
    private async Task HandleLinkLostAsync(string reason, bool linkPresumedDead = false)
    {
        // Link loss is ignored when no session is connected or the view model is disposed, so
        // repeated signals for the same loss have no effect.
        if (!IsConnected || IsDisposed)
        {
            return;
        }

        // Measured before the disconnect, because the reconnect attempt count depends on how long
        // this session lasted.
        TimeSpan connectedFor = DateTimeOffset.UtcNow - _connectedAt;
        if (linkPresumedDead)
        {
            _usbConsoleEntered = false;
        }

        await DisconnectCoreAsync();
        // A loss during a firmware upload is classed differently, so the policy can treat it apart
        // from an ordinary link loss.
        DisconnectCause cause = IsFirmwareUploading ? DisconnectCause.FirmwareUpload : DisconnectCause.LinkLost;
        if (ReconnectPolicy.ShouldReconnect(cause, Mode == ConnectionMode.Simulator))
        {
            // The next attempt count comes from the previous count and the session length, after
            // which StartReconnect takes over.
            _reconnectAttempt = ReconnectPolicy.AttemptsAfterLinkLoss(_reconnectAttempt, connectedFor);
            StartReconnect(reason);
            return;
        }

        AlertText = "연결이 끊겼습니다. " + reason;
    }

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private async Task DisconnectAsync()
    {
        // With values written but not saved to flash, this only raises the confirmation;
        // DisconnectNowAsync does the actual work.
        if (IsConnected && HasUnsavedFlash)
        {
            IsDisconnectConfirming = true;
            return;
        }

        await DisconnectNowAsync();
    }

    private async Task DisconnectNowAsync()
    {
        IsDisconnectConfirming = false;
        bool wasReconnecting = IsReconnecting;
        // Cancels any pending reconnect first. If a reconnect was running, its alert is cleared,
        // since the user chose to stop.
        await CancelReconnectAsync();
        if (wasReconnecting)
        {
            AlertText = string.Empty;
        }

        if (IsConnected)
        {
            await DisconnectCoreAsync();
        }
        else
        {
            // With no live session, only the status text is reset.
            StatusText = "연결되지 않음";
        }
    }

    private bool CanDisconnect => IsConnected || IsReconnecting;

    private async Task DisconnectCoreAsync()
    {
        // Tears the session down before resetting the UI, so no pump can write new values after
        // the reset. Telemetry rows are marked stale rather than removed.
        await TearDownSessionAsync();
        StatusText = "연결되지 않음";
        IsDisconnectConfirming = false;
        IsCloseConfirming = false;
        IsRebootConfirming = false;
        foreach (TelemetryRowViewModel row in Telemetry)
        {
            row.MarkStale();
        }

        IsVehicleAlive = false;
        FirmwareProtocolRevision = null;
        FcProductId = null;
        IsArmed = false;
        LinkQualityText = string.Empty;
        ResetLinkHealth();
    }

    private bool CanReadParameters => IsConnected && !IsBusy;

    /// <summary>
    /// The row argument is not consulted here; a null row is handled inside WriteParameterAsync.
    /// </summary>
    private bool CanWriteParameter(ParameterRowViewModel? row) => IsConnected && !IsBusy;

    /// <summary>편집한 값을 FC에 쓰고, FC가 확인한 값을 행에 반영한다.</summary>
    [RelayCommand(CanExecute = nameof(CanWriteParameter))]
    private async Task WriteParameterAsync(ParameterRowViewModel? row)
    {
        // Each check below sets an alert and returns before IsBusy is touched, so a rejected edit
        // leaves the busy state unchanged.
        if (row == null || _protocol is not { } protocol)
        {
            return;
        }

        if (row.IsReadOnly)
        {
            AlertText = $"'{row.Name}'은 {row.ReadOnlyReason}. 화면에서 쓰지 않습니다.";
            return;
        }

        if (!row.TryParseEdit(out double requested))
        {
            AlertText = "'" + row.Name + "'에 입력한 값을 숫자로 읽을 수 없습니다.";
            return;
        }

        if (!row.Descriptor.IsInKnownRange(requested))
        {
            AlertText = $"'{row.Name}' 값 {requested}가 알려진 범위({row.RangeText})를 벗어납니다.";
            return;
        }

        // While armed, only parameters listed as tunable in flight may be written.
        if (IsArmedNow && !FlightTunableParameters.IsTunableWhileArmed(row.Name))
        {
            AlertText = FlightTunableParameters.ArmedRefusal(row.Name);
            return;
        }

        // IsBusy blocks the other read and write commands until the finally block clears it, even
        // when the write throws.
        IsBusy = true;
        AlertText = string.Empty;
        try
        {
            // The write is not cancellable once started. The returned reading carries the value
            // the FC actually holds.
            ParameterReading reading = await protocol.WriteParameterAsync(row.Descriptor, requested, CancellationToken.None);
            // The row receives both the requested value and the confirmed value; WasAdjustedByFc
            // then selects the message below.
            row.ApplyWriteResult(requested, reading.Value);
            MarkUnsavedToFlash(row.Name);
            // Because + binds tighter than ?:, the note about volatile memory is added only in the
            // non-adjusted branch, and only when the protocol supports an explicit save.
            ProgressText = row.WasAdjustedByFc
                ? $"'{row.Name}'을 {requested}로 보냈지만 FC가 {reading.Value}로 조정했습니다."
                : $"'{row.Name}' = {reading.Value} 를 FC가 확인했습니다."
                    + (protocol.SupportsExplicitSave ? " 아직 휘발성 메모리에만 있습니다 — 플래시 저장을 눌러야 유지됩니다." : string.Empty);
        }
        catch (Exception ex) when (ex is FpgaFcProtocolException or InvalidOperationException)
        {
            AlertText = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ResetParameterToDefault(ParameterRowViewModel? row)
    {
        // A null row is ignored.
        row?.ResetEditToDefault();
    }

    /// <summary>
    /// Saving requires the same conditions as reading, plus at least one value not yet stored in
    /// flash.
    /// </summary>
    private bool CanSaveToFlash => CanReadParameters && HasUnsavedFlash;
}
