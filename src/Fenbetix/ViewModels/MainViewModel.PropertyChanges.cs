/*
 * Reacts to writes on the main view model's observable properties. Edits to connection settings
 * stop any pending reconnect, and busy, armed, connection and update flags refresh whether the
 * reset, reboot and restart commands can run. Filter changes re-filter the telemetry and parameter
 * views, and tab, HUD and layout changes are saved to settings. Alert text is copied into the
 * notice log on the UI thread, and the first sign of a live vehicle starts one automatic parameter
 * read.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core;
using Fenbetix.Core.Settings;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    partial void OnModeChanged(ConnectionMode value)
    {
        // The port scan is started without being awaited, and only when serial is selected and
        // usable with no connection open.
        if (value == ConnectionMode.Serial && CanUseSerial && !IsConnected)
        {
            _ = ScanPortsAsync(CancellationToken.None, trigger: false);
        }
    }

    partial void OnTcpHostChanged(string value) => StopReconnectForSettingsChange();

    partial void OnTcpPortChanged(string value) => StopReconnectForSettingsChange();

    partial void OnUdpPortChanged(string value) => StopReconnectForSettingsChange();

    partial void OnSerialPortChanged(string value)
    {
        // Null is turned into an empty string. That write runs this hook again with "", which does
        // not stop the reconnect.
        if (value is null)
        {
            SerialPort = string.Empty;
            return;
        }

        // A reconnect is cancelled only when the user picks a different, non-empty port from the
        // one it is retrying.
        if (IsReconnecting && !string.IsNullOrEmpty(value) && value != _reconnectSerialPort)
        {
            StopReconnectForSettingsChange();
        }

        // A port with a fixed baud rate, such as 115200, sets SerialBaudRate to "115200".
        // Otherwise the current rate is kept. A real change fires OnSerialBaudRateChanged, which
        // stops any reconnect.
        SerialBaudRate = (DiscoveredPorts.FirstOrDefault(p => p.Name == value)?.FixedBaudRate)?.ToString(CultureInfo.InvariantCulture) ?? SerialBaudRate; // set baud rate based on serial port list baud rates
    }

    partial void OnSerialBaudRateChanged(string value) => StopReconnectForSettingsChange();

    partial void OnIsConnectedChanged(bool value)
    {
        RestartToUpdateCommand.NotifyCanExecuteChanged();
        // A disconnect drops any factory reset confirmation that was still open.
        if (!value)
        {
            IsFactoryResetConfirming = false;
        }

        NotifyFactoryResetCommands();
        NotifyRebootCommands();
    }

    // Mirrors every transient alert line into the persistent GCS notice log
    // (merging repeated identical alerts) that the Alerts panel displays.
    partial void OnAlertTextChanged(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            AlertTimeText = string.Empty;
            return;
        }

        var now = DateTimeOffset.Now;
        AlertTimeText = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        void Add() => GcsNoticeLog.AddOrMerge(GcsNotices, value, now, GcsNoticeLog.DefaultMaxCapacity);
        // The time text and the log entry share one timestamp. The add is posted when called off
        // the UI thread because GcsNotices is a displayed collection.
        if (Dispatcher.UIThread.CheckAccess()) Add(); else Dispatcher.UIThread.Post(Add);
    }

    partial void OnIsVehicleAliveChanged(bool value)
    {
        // The flag stays set, so later alive transitions do not read again.
        if (!value || _autoReadAttempted || !IsConnected)
        {
            return;
        }

        _autoReadAttempted = true;
        // Read now that the vehicle responds, so the PARAM tab and
        // Vehicle Details shows the real state without a manual click.
        Dispatcher.UIThread.Post(() =>
        {
            // The conditions are checked again because the posted callback runs later, when the
            // connection or armed state may have changed.
            if (IsConnected && !IsArmed && !HasParameters && ReadParametersCommand.CanExecute(null))
            {
                ReadParametersCommand.Execute(null);
            }
        });
    }

    partial void OnFirmwareProtocolRevisionChanged(int? value)
    {
        // IsFlashSaveNeeded depends on the revision, so its change is raised here by hand.
        OnPropertyChanged(nameof(IsFlashSaveNeeded));
        if (!IsFlashSaveNeeded)
        {
            ClearUnsavedFlash();
        }
    }

    partial void OnIsArmedChanged(bool value)
    {
        if (value)
        {
            IsFactoryResetConfirming = false;
            IsRebootConfirming = false;
        }

        NotifyFactoryResetCommands();
    }

    partial void OnTelemetryFilterChanged(string value)
    {
        var filter = value.Trim();
        foreach (var group in TelemetryGroups)
        {
            group.ApplyFilter(filter);
        }
    }

    partial void OnParameterFilterChanged(string value)
    {
        ApplyParameterFilter();
    }

    partial void OnIsParameterSetIncompleteChanged(bool value) => NotifyFactoryResetCommands();

    partial void OnIsBusyChanged(bool value)
    {
        NotifyFactoryResetCommands();
        NotifyRebootCommands();
    }

    partial void OnIsFirmwareUploadingChanged(bool value) => RestartToUpdateCommand.NotifyCanExecuteChanged();

    partial void OnShowDifferencesOnlyChanged(bool value) => ApplyParameterFilter();

    partial void OnSelectedParameterNodeChanged(ParameterTreeNodeViewModel? value) => ApplyParameterFilter();

    partial void OnIsReconnectingChanged(bool value) => RestartToUpdateCommand.NotifyCanExecuteChanged();

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Values such as -1 (no selection) and indices with no MainTab member are not saved. Only
        // the tab name is stored.
        if (value < 0 || !Enum.IsDefined(typeof(MainTab), value))
        {
            return;
        }

        UpdateUiSettings(ui => ui with { SelectedTab = ((MainTab)value).ToString() });
    }

    partial void OnIsHudPanelCollapsedChanged(bool value) =>
        UpdateUiSettings(ui => ui with { HudPanelCollapsed = value });

    partial void OnShellLayoutChanged(ShellLayoutSettings value)
    {
        // Keep the canonical layout invariants enforced on every write path.
        var clean = Fenbetix.Core.Layout.ShellLayout.Sanitize(value);
        // Assigning the cleaned layout runs this hook again. That pass finds it already clean and
        // saves it.
        if (clean != value)
        {
            ShellLayout = clean; // one re-entrant pass; the second sees the clean value
            return;
        }

        if (_restoringSettings || _settings is null)
        {
            return;
        }

        // A layout equal to the default is stored as null.
        _settings.Update(s => s with
        {
            ShellLayout = Fenbetix.Core.Layout.ShellLayout.IsDefault(clean) ? null : clean,
        });
    }

    partial void OnIsDisconnectConfirmingChanged(bool value)
    {
        // Only one of the disconnect and close confirmations can be open. Setting one clears the
        // other, and because a false value does nothing, the two hooks cannot loop.
        if (value)
        {
            IsCloseConfirming = false;
        }
    }

    partial void OnIsCloseConfirmingChanged(bool value)
    {
        if (value)
        {
            IsDisconnectConfirming = false;
        }
    }
}
