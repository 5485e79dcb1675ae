/*
 * Holds the state of one flight-controller session for the main window: the link and protocol
 * objects, cancellation sources and background tasks, reconnect and bootloader state, and the
 * connection, arming and busy flags the view binds to. The CommunityToolkit attributes on the
 * flags turn each into an observable property, so one assignment refreshes every dependent status
 * property and command enablement. Parameter and telemetry lookups go through name-keyed
 * dictionaries. WriteParameterValueAsync runs its checks before touching the protocol and holds
 * IsBusy for the duration of the write.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Files;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Device;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Abstractions.Telemetry;
using Avalonia.Media;
using Avalonia.Threading;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Firmware;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;
using Fenbetix.Abstractions.Updates;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// ArmAutoParameterRead clears this flag; no other assignment appears among these members.
    /// </summary>
    private bool _autoReadAttempted;
    private readonly ILinkFactory _linkFactory;
    private readonly ParameterMetadataTable _metadata;
    private IVehicleProtocol? _protocol;
    private ILink? _link;
    private CancellationTokenSource? _sessionCancellation;
    private Task? _telemetryPump;
    private Task? _statusPump;
    [ObservableProperty] private ConnectionMode _mode;

    /// <summary>
    /// Setting IsConnected raises change notices for the connect/disconnect button visibility and
    /// every status property, and re-queries CanExecute of the connect, disconnect and parameter
    /// commands, so none of these need manual refresh calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDisconnected))]
    [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReadParametersCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveUnsavedToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteParameterCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteAllModifiedCommand))]
    private bool _isConnected;

    /// <summary>
    /// Vehicle liveness only changes the derived status display; unlike IsConnected it does not
    /// re-query any command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    private bool _isVehicleAlive;

    [ObservableProperty] private int? _firmwareProtocolRevision;
    [ObservableProperty] private ushort? _fcProductId;

    /// <summary>
    /// Same notification set as IsVehicleAlive; IsArmedNow also consults the FPGA protocol's own
    /// armed state, so this flag alone may read false while the vehicle is armed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    private bool _isArmed;

    private IFileDialogs? _fileDialogs;
    [ObservableProperty] private bool _isParameterSetIncomplete;

    /// <summary>
    /// While true, the listed parameter commands are re-queried; WriteParameterValueAsync sets and
    /// clears this around its write and refuses to start if it is already set.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadParametersCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveUnsavedToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteParameterCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteAllModifiedCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResetAllToDefaultsCommand))]
    private bool _isBusy;

    private Task? _disposeTask;
    private bool _isDisposed;
    private string? _autoBaudResult;
    /// <summary>
    /// The scrolling refresh interval is 500 ms, five times the 100 ms default.
    /// </summary>
    public static readonly TimeSpan DefaultTelemetryRefreshInterval = TimeSpan.FromMilliseconds(100);
    internal static readonly TimeSpan ScrollIdleAfter = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan ScrollingTelemetryRefreshInterval = TimeSpan.FromMilliseconds(500);
    private long _lastScrollActivity;
    private IDeviceStatusSource? _deviceStatusSource;
    private DispatcherTimer? _deviceBarTimer;
    [ObservableProperty] private bool _hasDeviceBar;
    /// <summary>
    /// User-facing text refusing a parameter reset while armed.
    /// </summary>
    public const string FactoryResetArmedMessage = "시동 중에는 파라미터를 초기화할 수 없습니다. 시동을 끈 뒤 하세요.";

    /// <summary>
    /// Toggling this re-queries both the request and the confirm factory-reset commands, giving a
    /// two-step confirmation.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestFactoryResetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmFactoryResetCommand))]
    private bool _isFactoryResetConfirming;

    /// <summary>
    /// An upload in progress re-queries ConnectCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool _isFirmwareUploading;

    private LazyView? _telemetryTabView;

    /// <summary>
    /// Any change re-raises notices for all five link-health display properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLinkHealth))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthGood))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthWarning))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthLost))]
    [NotifyPropertyChangedFor(nameof(LinkHealthLabel))]
    private LinkHealthState? _currentLinkHealth;

    /// <summary>
    /// The connected-port identity is kept apart from the reconnect target pair below.
    /// </summary>
    private string? _connectedDeviceSerial;
    private SerialPortRole _connectedPortRole;
    private bool _connectedPortSeen;
    private string? _reconnectDeviceSerial;
    private SerialPortRole _reconnectPortRole;
    private TaskCompletionSource? _reconnectWake;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterReadCountText))]
    [NotifyPropertyChangedFor(nameof(ParameterReadProgressText))]
    private bool _isParameterReadInBytes;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertSelectedCommand))]
    private ParameterRowViewModel? _selectedParameter;

    [ObservableProperty] private bool _showDifferencesOnly;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterCountText))]
    private ParameterTreeNodeViewModel? _selectedParameterNode;

    private static readonly TimeSpan PortScanInterval = TimeSpan.FromSeconds(2);
    private CancellationTokenSource? _portWatchCancellation;
    private Task? _portWatch;
    private bool _portsScannedOnce;
    public const string RebootArmedMessage = "시동 중에는 FC를 재부팅할 수 없습니다. 시동을 끈 뒤 하세요.";
    public const string RebootLinkClosedMessage = "FC가 재부팅을 받아들이고 링크를 닫았습니다. 다시 켜지면 저절로 다시 연결하고 파라미터를 다시 읽습니다.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestRebootCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRebootCommand))]
    private bool _isRebootConfirming;

    private static readonly TimeSpan ReconnectedNoticeDuration = TimeSpan.FromSeconds(5);
    private const string ReconnectedPrefix = "다시 연결됨 — ";
    private CancellationTokenSource? _reconnectCancellation;
    private Task? _reconnectLoop;
    private int _reconnectAttempt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    private bool _isReconnecting;

    private AppSettingsStore? _settings;
    private string? _preferredSerialPort;
    private bool _restoringSettings;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private bool _isHudPanelCollapsed;

    /// <summary>
    /// Parsed once as statics and shared by every instance.
    /// </summary>
    private static readonly IBrush CriticalWarningBrush = Brush.Parse("#9A2E2E");
    private static readonly IBrush NormalWarningBrush = Brush.Parse("#2F3A49");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BootloaderUploadStart))]
    private bool _isBootloaderDetected;
    private BootloaderDetector? _bootloaderDetector;
    private Task? _bootloaderWatch;
    public const string BootloaderBannerTitle = "부트로더에 연결됨 — 펌웨어를 올릴 수 있습니다";
    /// <summary>
    /// Yields the default value whenever no bootloader is detected; the attribute on
    /// IsBootloaderDetected raises this property's change notice.
    /// </summary>
    public FirmwareUploadStart BootloaderUploadStart => IsBootloaderDetected ? _bootloaderUploadStart : default;

    public event Action<TelemetrySample>? TelemetryApplied;
    public event Action? TelemetryBatchApplied;
    private const int UnsavedFlashToolTipNames = 10;
    [ObservableProperty] private bool _isDisconnectConfirming;
    [ObservableProperty] private bool _isCloseConfirming;
    [ObservableProperty] private bool _isParameterReading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterReadCountText))]
    [NotifyPropertyChangedFor(nameof(ParameterReadProgressText))]
    private int _parameterReadReceived;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterReadCountText))]
    [NotifyPropertyChangedFor(nameof(ParameterReadProgressText))]
    [NotifyPropertyChangedFor(nameof(IsParameterReadTotalUnknown))]
    private int _parameterReadTotal;

    private readonly IAppUpdater _updater;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestartToUpdateCommand))]
    private bool _isUpdateReady;
    /// <summary>
    /// Marked volatile so writes made on one thread are seen by reads on another without a lock.
    /// </summary>
    private volatile bool _usbConsoleEntered;
    private Task? _usbConsoleSwitch;
    /// <summary>
    /// Two troubleshooting hints: one for bytes arriving that do not parse as MAVLink, one for a
    /// port that receives nothing.
    /// </summary>
    public const string RadioUartGarbledHint = "내장 ELRS 포트에 바이트는 오지만 MAVLink로 읽히지 않습니다. 조종기 ELRS Lua → WiFi로 TX 웹 페이지에 들어가 Options의 \"AirPort UART baud\"를 460800으로 적고 저장한 뒤 조종기를 다시 켜세요(fenbetix 보레이트도 460800). RFBaud는 이 연결과 관계없습니다.";
    public const string RadioUartSilentHint = "내장 ELRS 포트에 아무것도 오지 않습니다. TX Link Mode가 MAVLink인지(바꾼 뒤 수신기 전원을 껐다 켜야 합니다), FC·수신기가 켜져 있는지, 다른 지상국 앱이 이 포트를 쓰고 있지 않은지 확인하세요.";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTelemetryRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopTelemetryRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveTelemetryRecordingCommand))]
    private bool _isTelemetryRecording;
    private int _telemetrySavedCount;
    private bool _telemetryDiscardArmed;

    [ObservableProperty] private FcStatusText? _latestPreArm;
    private Task? _statusTextPump;
    private CancellationTokenSource? _statusTextCancellation;
    private DateTimeOffset? _latestWarningAt;
    private bool _statusTextInitialized;

    /// <summary>
    /// Resolves an old or new parameter name through the alias table, using the loaded parameter
    /// set as the existence test, so only a name the FC actually reported can be returned.
    /// </summary>
    public ParameterRowViewModel? FindParameter(string name)
    {
        string? resolved = ParameterNameAliases.Resolve(name, _parameterByName.ContainsKey);
        // Null covers both an unknown name and a parameter list that has not been read yet.
        if (resolved is null)
        {
            return null;
        }
        // The indexer relies on Resolve returning only a name that passed ContainsKey.
        return _parameterByName[resolved];
    }

    /// <summary>
    /// Prefers the FC's own spelling from the loaded row; before parameters are loaded it falls
    /// back to the alias table's new-name form.
    /// </summary>
    public string FcParameterName(string name)
    {
        return FindParameter(name)?.Name ?? ParameterNameAliases.ToNewName(name);
    }

    public bool HasParameters => _allParameters.Count > 0;

    /// <summary>
    /// On a miss the out value is 0, so callers must check the return value rather than treat 0 as
    /// a reading.
    /// </summary>
    public bool TryGetTelemetry(string channel, out double value)
    {
        if (_telemetryByChannel.TryGetValue(channel, out TelemetryRowViewModel? row))
        {
            value = row.Value;
            return true;
        }
        value = 0d;
        return false;
    }

    /// <summary>
    /// Returns null for an unknown channel instead of throwing.
    /// </summary>
    public TelemetryRowViewModel? FindTelemetryRow(string channel)
    {
        return _telemetryByChannel.GetValueOrDefault(channel);
    }

    /// <summary>
    /// Returns null on success and otherwise a user-facing message; the checks run in order
    /// connection, busy, read-only, range, arming, and only then does the write reach the FC.
    /// </summary>
    public async Task<string?> WriteParameterValueAsync(string name, double value, CancellationToken cancellationToken = default)
    {
        if (!IsConnected || _protocol is not { } protocol)
        {
            return "FC에 연결되어 있지 않습니다.";
        }
        if (IsBusy)
        {
            return "다른 파라미터 작업이 진행 중입니다. 끝난 뒤 다시 시도하세요.";
        }

        // Replacing name with the row's name makes later messages and the unsaved-to-flash mark
        // use the FC's spelling.
        ParameterRowViewModel? row = FindParameter(name);
        name = row?.Name ?? name;
        // With no loaded row the metadata table is asked for a descriptor with index -1.
        ParameterDescriptor descriptor = row?.Descriptor ?? _metadata.Describe(name, -1);
        // Calibration ownership is tested before firmware ownership, so a name in both lists gets
        // the calibration message.
        if (descriptor.IsReadOnly || ReadOnlyParameters.IsNeverWritten(name))
        {
            if (CalibrationParameters.IsCalibrationOwned(name))
            {
                return "'" + name + "'은 보정값이라 보정 명령으로만 바뀝니다.";
            }
            if (ReadOnlyParameters.IsFirmwareOwned(name))
            {
                return "'" + name + "'은 보드 고유 번호라 FC가 정합니다.";
            }
            return "'" + name + "'은 읽기 전용입니다.";
        }
        if (!descriptor.IsInKnownRange(value))
        {
            return $"'{name}' 값 {value}가 알려진 범위를 벗어납니다.";
        }
        // Uses IsArmedNow so either armed source blocks writes to parameters not tunable in
        // flight.
        if (IsArmedNow && !FlightTunableParameters.IsTunableWhileArmed(name))
        {
            return FlightTunableParameters.ArmedRefusal(name);
        }

        // Set only after all checks pass, so a refused request never toggles command enablement.
        IsBusy = true;
        try
        {
            ParameterReading reading = await protocol.WriteParameterAsync(descriptor, value, cancellationToken);
            // The row records both the requested value and the value the FC echoed back.
            row?.ApplyWriteResult(value, reading.Value);
            // Marked unsaved to flash even when the FC adjusted the value, since the write still
            // changed its RAM copy.
            MarkUnsavedToFlash(row?.Name ?? name);
            // Comparing as float avoids a false adjustment message: sending 0.1 and reading back
            // 0.100000001490116 both narrow to the same float, so null is returned.
            return (float)reading.Value == (float)value
                ? null
                : $"'{name}'을 {value}로 보냈지만 FC가 {reading.Value}로 조정했습니다.";
        }
        catch (Exception ex) when (ex is FpgaFcProtocolException or InvalidOperationException)
        {
            // Protocol and invalid-operation errors become the returned message; other exceptions
            // still propagate after IsBusy is cleared.
            return ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a message rather than rethrown.
            return "취소했습니다.";
        }
        finally
        {
            // Runs on every path, including failures, so the parameter commands are re-enabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// True when either the FPGA protocol or the observed IsArmed flag reports armed; without an
    /// FPGA protocol only IsArmed counts.
    /// </summary>
    public bool IsArmedNow
    {
        get
        {
            FpgaFcProtocol? fpgaFc = FpgaFc;
            if (fpgaFc is null)
            {
                return IsArmed;
            }
            return fpgaFc.IsArmed || IsArmed;
        }
    }

    /// <summary>
    /// Null both when no protocol is set and when the active protocol is another type.
    /// </summary>
    public FpgaFcProtocol? FpgaFc => _protocol as FpgaFcProtocol;

    private void ArmAutoParameterRead()
    {
        _autoReadAttempted = false;
    }

    /// <summary>
    /// The toolkit exposes this as DismissBootloaderNoticeCommand; it hides the notice by blanking
    /// its text.
    /// </summary>
    [RelayCommand]
    private void DismissBootloaderNotice()
    {
        BootloaderNotice = string.Empty;
    }
}
