/*
 * Runs IMU calibration from three commands that share RunAsync. Each command passes a kind and a
 * title, waits for the FC's CalibrateImuAsync, then re-reads parameters. Whether the commands can
 * run is decided by CannotStartReason. That reason is recomputed when IsBusy changes or the owner
 * reports a change in connection, arming or FC instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>
/// IMU 보정(자이로·가속도·수평). FC에 PREFLIGHT_CALIBRATION을 보내고 COMMAND_ACK가 올 때까지 기다린다.
/// 연결되지 않았거나 시동 중이거나 보정이 진행 중이면 시작하지 않는다.
/// </summary>
public sealed partial class ImuCalibrationViewModel : ObservableObject
{
    public ImuCalibrationViewModel(MainViewModel owner)
    {
        Owner = owner;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    public MainViewModel Owner { get; }

    /// <summary>
    /// Setting IsBusy re-raises the reason and re-queries all three commands, so a second
    /// calibration cannot start while one runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CannotStartReason))]
    [NotifyCanExecuteChangedFor(nameof(CalibrateGyroCommand), nameof(CalibrateAccelCommand), nameof(CalibrateLevelCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _resultText;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>보정을 시작할 수 없는 이유. 없으면 null이다.</summary>
    public string? CannotStartReason
    {
        get
        {
            // The checks run in order, so a disconnected FC reports disconnection even while busy.
            if (!Owner.IsConnected || Owner.FpgaFc is null)
            {
                return "FC에 연결되어 있지 않습니다.";
            }
            if (Owner.IsArmed)
            {
                return "시동 중에는 보정할 수 없습니다.";
            }
            return IsBusy ? "보정이 진행 중입니다." : null;
        }
    }

    private bool CanStart() => CannotStartReason is null;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task CalibrateGyroAsync() => RunAsync(ImuCalibrationKind.Gyro, "자이로");

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task CalibrateAccelAsync() => RunAsync(ImuCalibrationKind.Accel, "가속도");

    [RelayCommand(CanExecute = nameof(CanStart))]
    private Task CalibrateLevelAsync() => RunAsync(ImuCalibrationKind.GyroAndLevel, "수평");

    private async Task RunAsync(ImuCalibrationKind kind, string title)
    {
        FpgaFcProtocol? fc = Owner.FpgaFc;
        if (fc is null)
        {
            return;
        }
        // IsArmedNow is checked again at run time, after the command was enabled through IsArmed.
        if (Owner.IsArmedNow)
        {
            HasError = true;
            ResultText = "시동 중에는 보정할 수 없습니다.";
            return;
        }
        IsBusy = true;
        HasError = false;
        ResultText = $"{title} 보정 중… 기체를 평평한 곳에 두고 움직이지 마세요.";
        try
        {
            // No cancellation token is used: once sent, the calibration is waited out.
            await fc.CalibrateImuAsync(kind, CancellationToken.None);
            ResultText = $"{title} 보정 끝.";
            // 보정이 바꾼 오프셋을 현재 값으로 올린다 — 파라미터를 다시 읽는다.
            if (ReferenceEquals(Owner.FpgaFc, fc) && Owner.ReadParametersCommand.CanExecute(null))
            {
                // The read happens only if the owner still holds the same FC object, so a new
                // session that appeared during calibration is not read.
                await Owner.ReadParametersCommand.ExecuteAsync(null);
            }
        }
        catch (Exception exception) when (exception is FpgaFcProtocolException or InvalidOperationException or OperationCanceledException)
        {
            // Only these three exception types become a message; any other propagates after
            // finally runs.
            HasError = true;
            ResultText = $"{title} 보정 실패 — {exception.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the commands become available again.
            IsBusy = false;
        }
    }

    private void OnOwnerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // CannotStartReason reads these owner properties, so their changes must re-raise it and
        // re-query the commands.
        if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsArmed) or nameof(MainViewModel.FpgaFc))
        {
            OnPropertyChanged(nameof(CannotStartReason));
            CalibrateGyroCommand.NotifyCanExecuteChanged();
            CalibrateAccelCommand.NotifyCanExecuteChanged();
            CalibrateLevelCommand.NotifyCanExecuteChanged();
        }
    }
}
