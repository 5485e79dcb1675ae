/*
 * Holds the bindable state of the main view: connection, vehicle status, parameters, device bar
 * and factory reset confirmation. The CommunityToolkit source generator completes each partial
 * property and raises PropertyChanged when its value changes. The attributes chain dependents, so
 * setting a property also raises change notifications for the listed computed properties and
 * re-queries CanExecute on the listed commands. The connection, vehicle-alive and armed flags all
 * feed one shared set of status properties, while the connection and busy flags both gate the
 * parameter commands.
 */
using System;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Fenbetix.Abstractions;
using Fenbetix.Core;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    [ObservableProperty]
    public partial string SerialPort { get; set; }

    [ObservableProperty]
    public partial string SerialBaudRate { get; set; }

    /// <summary>
    /// Setting this refreshes the connect and disconnect button visibility, every status indicator
    /// and the CanExecute of all listed commands. A new command or status property that depends on
    /// the connection must be added to these lists, or its bindings are not told to re-read it.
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
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; }

    [ObservableProperty]
    public partial string AlertText { get; set; }

    /// <summary>
    /// Carries the same status notification list as IsConnected and IsArmed, so a change to any of
    /// the three makes bound status elements re-read their computed values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    public partial bool IsVehicleAlive { get; set; }

    /// <summary>
    /// Both nullable properties can hold null as a state distinct from any number, and each raises
    /// only its own change notification.
    /// </summary>
    [ObservableProperty] public partial int? FirmwareProtocolRevision { get; set; }

    [ObservableProperty] public partial ushort? FcProductId { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatus))]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(IsStatusDisconnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusConnected))]
    [NotifyPropertyChangedFor(nameof(IsStatusNoResponse))]
    [NotifyPropertyChangedFor(nameof(IsStatusReconnecting))]
    [NotifyPropertyChangedFor(nameof(IsStatusArmed))]
    public partial bool IsArmed { get; set; }

    [ObservableProperty]
    public partial string LinkQualityText { get; set; }

    [ObservableProperty]
    public partial string TelemetryFilter { get; set; }

    /// <summary>
    /// Changing the filter also raises ParameterCountText, so a bound count is re-read whenever the
    /// filter text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParameterCountText))]
    public partial string ParameterFilter { get; set; }

    [ObservableProperty]
    public partial bool IsParameterSetIncomplete { get; set; }

    /// <summary>
    /// Gates the same six parameter commands as IsConnected but not Connect or Disconnect, so those
    /// two are re-evaluated only when the connection flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReadParametersCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveUnsavedToFlashCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteParameterCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadBackupCommand))]
    [NotifyCanExecuteChangedFor(nameof(WriteAllModifiedCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string ProgressText { get; set; }

    [ObservableProperty]
    public partial bool HasDeviceBar { get; set; }

    [ObservableProperty]
    public partial string ClockText { get; set; }

    /// <summary>
    /// Each level change re-raises the four bar properties and HasWifi, which are derived from this
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WifiBar1))]
    [NotifyPropertyChangedFor(nameof(WifiBar2))]
    [NotifyPropertyChangedFor(nameof(WifiBar3))]
    [NotifyPropertyChangedFor(nameof(WifiBar4))]
    [NotifyPropertyChangedFor(nameof(HasWifi))]
    public partial int WifiLevel { get; set; }

    [ObservableProperty]
    public partial string DroneLinkText { get; set; }

    [ObservableProperty]
    public partial string DeviceBatteryText { get; set; }

    [ObservableProperty]
    public partial string DroneBatteryText { get; set; }

    /// <summary>
    /// Toggling this flag re-queries both the request and the confirm reset commands, so their
    /// availability can follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestFactoryResetCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmFactoryResetCommand))]
    public partial bool IsFactoryResetConfirming { get; set; }
}
