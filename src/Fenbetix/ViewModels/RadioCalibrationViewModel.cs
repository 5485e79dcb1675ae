/*
 * Drives a step-by-step radio calibration screen. It moves through Idle, StepCenter, StepMove and
 * StepResult, and offers a cancel path back to Idle. Telemetry batches from the owning
 * MainViewModel update per-channel display rows and, during StepMove, feed min/max observations
 * into a RadioCalibration. The owner's connection, arm and parameter state is watched to enable
 * starting, to abort a run, and to refresh channel labels. Saving and reverse toggles write RC
 * parameters through the owner one at a time. Writing stops if the vehicle becomes armed.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.Calibration;
using Fenbetix.Core.Radio;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Radio;
namespace Fenbetix.ViewModels;
public sealed partial class RadioCalibrationViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Created fresh by StartCalibration and cleared by CancelCalibration. It stays set after
    /// FinishCalibration so that SaveCalibrationAsync can still read its parameter writes.
    /// </summary>
    private RadioCalibration? _calibration;
    private bool _isDisposed;
    /// <summary>
    /// Changing the step also raises change notifications for the four step-derived booleans, so
    /// bound views re-evaluate them without extra calls.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCalibrating), nameof(IsStepCenter), nameof(IsStepMove), nameof(HasResult))]
    private RadioCalibrationStep _step = RadioCalibrationStep.Idle;
    [ObservableProperty]
    private string _statusMessage = "준비됨. [보정 시작]을 누르세요.";
    [ObservableProperty]
    private string _instructionMessage = string.Empty;
    [ObservableProperty]
    private bool _canStart;
    [ObservableProperty]
    private string _cannotStartReason = string.Empty;
    [ObservableProperty]
    private bool _isNoSignalNoticeVisible;
    [ObservableProperty]
    private bool _isSaving;
    [ObservableProperty]
    private bool _hasSavedParameters;
    [ObservableProperty]
    private string _saveFeedbackMessage = string.Empty;
    private const string ArmedWriteBlockedMessage = "기체가 시동(ARM) 상태라 RC 설정을 쓰지 않았습니다. 시동을 해제한 뒤 다시 하세요.";
    private LazyView? _tabView;
    public RadioCalibrationViewModel(MainViewModel owner)
    {
        Owner = owner;
        // Channel numbers run from 1 to ChannelCount in list order, so index i always holds
        // channel i + 1. Later code relies on this when it indexes by channel number minus one.
        var channelsList = new System.Collections.Generic.List<RadioChannelItemViewModel>(RadioLayout.ChannelCount);
        for (int i = 1; i <= RadioLayout.ChannelCount; i++)
        {
            // The reverse-toggle callback starts the async handler without awaiting it, so the UI
            // callback returns immediately.
            channelsList.Add(new RadioChannelItemViewModel(i, (ch, val) => _ = HandleReversedToggledAsync(ch, val)));
        }
        Channels = new ObservableCollection<RadioChannelItemViewModel>(channelsList);
        CalibrationResults = new ObservableCollection<RadioCalibrationResultRowViewModel>();
        
        // These subscriptions keep the owner referencing this instance until Dispose removes them.
        Owner.TelemetryBatchApplied += OnTelemetryBatchApplied;
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        
        // Sets the initial start gate from the owner's current state, before any property-change
        // event arrives.
        UpdateCanStart();
    }

    public MainViewModel Owner { get; }
    public ObservableCollection<RadioChannelItemViewModel> Channels { get; }
    public ObservableCollection<RadioCalibrationResultRowViewModel> CalibrationResults { get; }

    public bool IsCalibrating => Step is RadioCalibrationStep.StepCenter or RadioCalibrationStep.StepMove;
    public bool IsStepCenter => Step == RadioCalibrationStep.StepCenter;
    public bool IsStepMove => Step == RadioCalibrationStep.StepMove;
    public bool HasResult => Step == RadioCalibrationStep.StepResult;

    public string NoSignalNoticeText => "수신 신호 없음일 수 있음(880µs)";
    public bool HasParameters => Owner.HasParameters;
    public string NoParametersNotice => "파라미터를 아직 읽지 않았습니다. 먼저 '파라미터' 탭에서 [전체 읽기]를 실행하세요.";

    [RelayCommand]
    private void StartCalibration()
    {
        // Covers a direct command call even when the UI has disabled the button.
        if (!CanStart)
        {
            return;
        }

        // A new calibration discards any previous run, so a restart never mixes old extremes into
        // new results.
        _calibration = new RadioCalibration(RadioLayout.CalibratedChannelCount);
        CalibrationResults.Clear();
        HasSavedParameters = false;
        SaveFeedbackMessage = string.Empty;

        foreach (var ch in Channels)
        {
            ch.ResetObserved();
        }

        Step = RadioCalibrationStep.StepCenter;
        StatusMessage = "1단계: 스로틀 최저, 나머지 스틱 중앙";
        InstructionMessage = "스로틀을 가장 아래로 내리고, 롤·피치·요 스틱과 스위치를 중앙에 놓은 후 [중립 기록]을 누르세요.";
    }

    [RelayCommand]
    private void CaptureCenter()
    {
        if (Step != RadioCalibrationStep.StepCenter || _calibration is null)
        {
            return;
        }

        // Keyed by channel number, not by index. CurrentPwm is rounded with the default banker's
        // rounding, so 1499.6 becomes 1500 and 1500.5 also becomes 1500.
        var current = new Dictionary<int, int>();
        // Record current 1-8 PWM values as capture center
        for (int i = 0; i < RadioLayout.CalibratedChannelCount && i < Channels.Count; i++)
        {
            var ch = Channels[i];
            current[ch.ChannelNumber] = (int)System.Math.Round(ch.CurrentPwm);
        }

        _calibration.CaptureCenter(current);
        
        // This initializes min/trim/max ranges in observed display for channels 1-8
        var initialResults = _calibration.Results();
        // Seeds each row's observed range from the just-captured center. Results with a channel
        // number beyond the list are skipped.
        foreach (var res in initialResults)
        {
            if (res.Channel <= Channels.Count)
            {
                Channels[res.Channel - 1].SetObserved(res.Min, res.Trim, res.Max);
            }
        }

        Step = RadioCalibrationStep.StepMove;
        StatusMessage = "2단계: 모든 스틱·스위치를 끝까지 여러 번 조작";
        InstructionMessage = "모든 스틱을 모든 방향으로 끝까지 움직이고, 스위치와 노브를 끝까지 전환하여 각 채널의 동작 범위를 확인하세요. 완료되면 [보정 끝내기]를 누르세요.";
    }

    [RelayCommand]
    private void FinishCalibration()
    {
        if (Step != RadioCalibrationStep.StepMove || _calibration is null)
        {
            return;
        }

        var results = _calibration.Results();
        CalibrationResults.Clear();

        // The name lookup takes the current RCMAP assignments, so a remapped throttle channel is
        // labelled by its mapped role.
        var rcMap = GetRcMapChannels();
        foreach (var r in results)
        {
            var name = Fenbetix.Core.Radio.RadioLayout.GetChannelName(
                r.Channel,
                rcMap.roll,
                rcMap.pitch,
                rcMap.throttle,
                rcMap.yaw,
                rcMap.mode);
            // These are null when the parameter has not been read. The row then has no current
            // value to compare with.
            var currentMin = Owner.FindParameter($"RC{r.Channel}_MIN")?.Value;
            var currentTrim = Owner.FindParameter($"RC{r.Channel}_TRIM")?.Value;
            var currentMax = Owner.FindParameter($"RC{r.Channel}_MAX")?.Value;
            CalibrationResults.Add(new RadioCalibrationResultRowViewModel(r, name, currentMin, currentTrim, currentMax));
        }

        Step = RadioCalibrationStep.StepResult;
        StatusMessage = "보정 결과 확인: 유효한 채널만 FC에 저장됩니다.";
        InstructionMessage = "관측 결과와 진단 문제를 확인한 뒤 [보정값 저장]을 누르세요.";
    }

    [RelayCommand]
    private async Task SaveCalibrationAsync()
    {
        if (_calibration is null || IsSaving)
        {
            return;
        }

        // The armed check runs before any work, and again before each write in the loop below.
        if (Owner.IsArmedNow)
        {
            SaveFeedbackMessage = ArmedWriteBlockedMessage;
            return;
        }

        var writes = _calibration.ParameterWrites();
        if (writes.Count == 0)
        {
            SaveFeedbackMessage = "저장할 수 있는 유효한 채널이 없습니다 (모든 채널에 문제가 있음).";
            return;
        }

        IsSaving = true;
        try
        {
            string? error = null;
            for (int i = 0; i < writes.Count; i++)
            {
                // The count i is the number of writes already done. For example, arming just
                // before the third write reports 2 of N written.
                if (Owner.IsArmedNow)
                {
                    error = $"{writes.Count}개 중 {i}개를 쓰고 멈췄습니다. {ArmedWriteBlockedMessage}";
                    break;
                }
                
                var (name, value) = writes[i];
                error = await Owner.WriteParameterValueAsync(name, value);
                if (error is not null)
                {
                    error = $"{writes.Count}개 중 {i}개를 쓰고 멈췄습니다. {error}";
                    break;
                }
            }

            if (error is not null)
            {
                SaveFeedbackMessage = $"저장 실패: {error}";
                return;
            }

            HasSavedParameters = true;
            // The channel count is the write count divided by three, so 24 writes report 8
            // channels.
            SaveFeedbackMessage = $"보정값 저장 완료 ({writes.Count / 3}개 채널, 총 {writes.Count}개 파라미터). {Owner.WrittenValueNote}";
            
            // Refresh displayed channel limits from the refreshed parameters
            RefreshChannels();
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void CancelCalibration()
    {
        _calibration = null;
        Step = RadioCalibrationStep.Idle;
        StatusMessage = "준비됨. [보정 시작]을 누르세요.";
        InstructionMessage = string.Empty;
        
        foreach (var ch in Channels)
        {
            ch.ResetObserved();
        }
        
        CalibrationResults.Clear();
    }

    private async Task HandleReversedToggledAsync(RadioChannelItemViewModel ch, bool newValue)
    {
        // When armed, the toggle is flipped back right away and nothing is written.
        if (Owner.IsArmedNow)
        {
            ch.SetReversedSilently(!newValue);
            SaveFeedbackMessage = ArmedWriteBlockedMessage;
            return;
        }

        // The busy flag is cleared in finally, so a failed write still re-enables the toggle.
        ch.IsReversedBusy = true;
        var paramName = $"RC{ch.ChannelNumber}_REVERSED";

        try
        {
            var error = await Owner.WriteParameterValueAsync(paramName, newValue ? 1.0 : 0.0);
            if (error is not null)
            {
                // On a failed write the toggle goes back to its previous value, so the UI matches
                // what the flight controller still holds.
                ch.SetReversedSilently(!newValue);
                SaveFeedbackMessage = $"'{paramName}' 변경 실패: {error}";
                return;
            }

            HasSavedParameters = true;
            SaveFeedbackMessage = $"'{paramName}' 값을 {(newValue ? 1 : 0)}로 변경했습니다. {Owner.WrittenValueNote}";
        }
        finally
        {
            ch.IsReversedBusy = false;
        }
    }

    private void AbortCalibration(string reason)
    {
        // Does nothing when no run exists, so an idle status message is not overwritten. A run at
        // StepResult is still aborted, which clears its results.
        if (Step == RadioCalibrationStep.Idle)
        {
            return;
        }
        CancelCalibration();
        StatusMessage = reason;
    }

    private void ResetTelemetryOnDisconnect()
    {
        foreach (var ch in Channels)
        {
            ch.ResetTelemetry();
        }
        IsNoSignalNoticeVisible = false;
    }

    private void OnTelemetryBatchApplied()
    {
        // During StepMove every batch is applied, whatever the tab reports, so extremes are not
        // missed. Otherwise the work runs only when TabView.ShouldUpdate returns true.
        if ((Step == RadioCalibrationStep.StepMove && _calibration is not null) || TabView.ShouldUpdate())
        {
            ApplyTelemetry();
        }
    }

    /// <summary>
    /// Built on first access with ApplyTelemetry as its callback.
    /// </summary>
    public LazyView TabView => _tabView ??= new LazyView(ApplyTelemetry);

    internal void ApplyTelemetry()
    {
        var observedValues = new List<double>(RadioLayout.ChannelCount);
        var rcMap = GetRcMapChannels();

        for (int i = 0; i < Channels.Count; i++)
        {
            var ch = Channels[i];
            var key = $"rc.ch{ch.ChannelNumber}";
            // A missing key leaves the row unchanged, but its last PWM still enters the no-signal
            // check, so the list always has one value per channel.
            if (Owner.TryGetTelemetry(key, out var value))
            {
                ch.UpdateTelemetry(value, Owner, rcMap.roll, rcMap.pitch, rcMap.throttle, rcMap.yaw, rcMap.mode);
                observedValues.Add(value);

                // Only channels up to CalibratedChannelCount feed the calibration. Values are
                // rounded to whole microseconds first.
                if (Step == RadioCalibrationStep.StepMove && _calibration is not null && ch.ChannelNumber <= RadioLayout.CalibratedChannelCount)
                {
                    _calibration.Observe(ch.ChannelNumber, (int)System.Math.Round(value));
                }
            }
            else
            {
                observedValues.Add(ch.CurrentPwm);
            }
        }

        if (Step == RadioCalibrationStep.StepMove && _calibration is not null)
        {
            var results = _calibration.Results();
            // Pairs the i-th result with the i-th channel row by position.
            for (int i = 0; i < results.Count && i < Channels.Count; i++)
            {
                var res = results[i];
                var ch = Channels[i];
                ch.SetObserved(res.Min, res.Trim, res.Max);
            }
        }

        IsNoSignalNoticeVisible = Fenbetix.Core.Radio.RadioLayout.IsNoSignal(observedValues);
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsArmed))
        {
            // Only a change to armed aborts a run; disarming just re-evaluates the start gate
            // below.
            if (e.PropertyName == nameof(MainViewModel.IsArmed) && Owner.IsArmed)
            {
                AbortCalibration("시동(ARM)이 걸려 보정을 중단했습니다. 아무것도 저장하지 않았습니다.");
            }
            else if (e.PropertyName == nameof(MainViewModel.IsConnected) && !Owner.IsConnected)
            {
                AbortCalibration("FC 연결이 끊겨 보정을 중단했습니다. 아무것도 저장하지 않았습니다.");
                // Runs after the abort, so rows and the no-signal notice are also cleared when no
                // calibration was active.
                ResetTelemetryOnDisconnect();
            }
            UpdateCanStart();
        }
        else if (e.PropertyName == nameof(MainViewModel.HasParameters))
        {
            // HasParameters here only forwards the owner's value, so its change must be relayed by
            // hand.
            OnPropertyChanged(nameof(HasParameters));
            UpdateCanStart();
            // New parameter values may change RCMAP assignments, so every row is relabelled using
            // its last known PWM.
            RefreshChannels();
        }
    }

    private void RefreshChannels()
    {
        var rcMap = GetRcMapChannels();
        foreach (var ch in Channels)
        {
            ch.UpdateTelemetry(ch.CurrentPwm, Owner, rcMap.roll, rcMap.pitch, rcMap.throttle, rcMap.yaw, rcMap.mode);
        }
    }

    private (int roll, int pitch, int throttle, int yaw, int mode) GetRcMapChannels()
    {
        // A missing parameter falls back to the layout default. Values are cast to int, which
        // drops any fractional part.
        var roll = (int)(Owner.FindParameter("RCMAP_ROLL")?.Value ?? RadioLayout.DefaultRollChannel);
        var pitch = (int)(Owner.FindParameter("RCMAP_PITCH")?.Value ?? RadioLayout.DefaultPitchChannel);
        var throttle = (int)(Owner.FindParameter("RCMAP_THROTTLE")?.Value ?? RadioLayout.DefaultThrottleChannel);
        var yaw = (int)(Owner.FindParameter("RCMAP_YAW")?.Value ?? RadioLayout.DefaultYawChannel);
        var modeCh = (int)(Owner.FindParameter("FLTMODE_CH")?.Value ?? RadioLayout.DefaultFlightModeChannel);
        return (roll, pitch, throttle, yaw, modeCh);
    }

    private void UpdateCanStart()
    {
        // The checks run in a fixed order, so only the first failing condition becomes the shown
        // reason.
        if (!Owner.IsConnected)
        {
            CanStart = false;
            CannotStartReason = "FC에 연결되어 있지 않습니다.";
        }
        else if (!Owner.HasParameters)
        {
            CanStart = false;
            CannotStartReason = "파라미터를 먼저 읽어야 보정을 시작할 수 있습니다.";
        }
        else if (Owner.IsArmed)
        {
            CanStart = false;
            CannotStartReason = "시동 중에는 보정을 시작할 수 없습니다.";
        }
        else
        {
            CanStart = true;
            CannotStartReason = string.Empty;
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so handlers are removed only once.
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;
        Owner.TelemetryBatchApplied -= OnTelemetryBatchApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }
}
