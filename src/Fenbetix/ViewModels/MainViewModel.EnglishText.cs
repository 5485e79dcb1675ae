/*
 * Holds the view model's bindable state as fields that the MVVM toolkit's source generator turns
 * into public properties that raise change notifications. When some fields change, they also
 * announce derived properties or make commands re-check whether they can run. This keeps computed
 * labels, status flags and button enabled states in step with one stored value. Each field starts
 * with a default that the UI shows before any link or file activity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;
using Fenbetix.Core.Settings;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    private bool _keepCalibrationOnReset = true;

    /// <summary>
    /// Changing the upload state makes ConnectCommand re-check whether it can run, so the connect
    /// button's enabled state follows the upload.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool _isFirmwareUploading;

    [ObservableProperty]
    private string _alertTimeText = "--:--:--";

    /// <summary>
    /// Null means no health state is known yet. Each change raises notifications for every derived
    /// health property listed, so the UI recomputes them together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLinkHealth))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthGood))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthWarning))]
    [NotifyPropertyChangedFor(nameof(IsLinkHealthLost))]
    [NotifyPropertyChangedFor(nameof(LinkHealthLabel))]
    private LinkHealthState? _currentLinkHealth;

    [ObservableProperty]
    private string _linkHealthDetail = "Unknown";

    [ObservableProperty]
    private string _parameterDetailsNotice =
        "Verify parameters below before saving to the aircraft's FC flight controller flash memory.";

    /// <summary>
    /// Switching units re-announces the read count and progress texts, so both redraw in the chosen
    /// units.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterReadCountText))]
    [NotifyPropertyChangedFor(nameof(ParameterReadProgressText))]
    private bool _isParameterReadInBytes;

    /// <summary>
    /// A change of selection makes the write and revert commands re-check whether they can run for
    /// the selected row.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteSelectedCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevertSelectedCommand))]
    private ParameterRowViewModel? _selectedParameter;

    [ObservableProperty]
    private bool _showDifferencesOnly;

    [ObservableProperty]
    private string _loadedFileName = "Ready to write or read";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterCountText))]
    private ParameterTreeNodeViewModel? _selectedParameterNode;

    [ObservableProperty]
    private string _portStatusText = "Select a port and click Connect";

    /// <summary>
    /// When the confirmation state flips, both the request and confirm reboot commands re-check
    /// whether they can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestRebootCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRebootCommand))]
    private bool _isRebootConfirming;

    /// <summary>
    /// This one flag drives the whole connection display: it re-announces the buttons, the status
    /// text and every listed status flag, and makes the connect and disconnect commands re-check
    /// whether they can run.
    /// </summary>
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

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private bool _isHudPanelCollapsed;

    /// <summary>
    /// Starts as a default settings object, so it is not null before any layout is assigned.
    /// </summary>
    [ObservableProperty]
    private ShellLayoutSettings _shellLayout = new();

    [ObservableProperty]
    private FcStatusText? _latestPreArm;

    /// <summary>
    /// The text and the severity below both notify LatestWarningBrush, so the brush updates
    /// whichever of the two changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatestWarningBrush))]
    private string _latestWarningText = "NONE";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LatestWarningBrush))]
    private byte _latestWarningSeverity;

    /// <summary>
    /// The recording state controls whether the start, stop and save recording commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartTelemetryRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopTelemetryRecordingCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveTelemetryRecordingCommand))]
    private bool _isTelemetryRecording;

    [ObservableProperty]
    private string _telemetryRecordingText =
        "Capture live radio traffic for later analysis.";

    [ObservableProperty]
    private string _unsavedFlashLostNotice =
        "If you change the settings without saving, the changes will be lost when the computer disconnects or reboots.";

    [ObservableProperty]
    private bool _isDisconnectConfirming;

    [ObservableProperty]
    private bool _isCloseConfirming;

    [ObservableProperty]
    private bool _isParameterReading;
}
