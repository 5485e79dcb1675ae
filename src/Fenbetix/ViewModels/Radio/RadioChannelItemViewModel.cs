/*
 * Holds the display state of one receiver channel: raw PWM, an interpreted reading, observed and
 * calibrated endpoints, and a reversal switch. The owning view model feeds each sample to
 * UpdateTelemetry together with the current channel mapping. That call re-derives the name and
 * pitch flag, copies RCn calibration and reversal from the loaded parameters, and chooses how
 * ExtraText reads the PWM. Changing IsReversed forwards the new value to OnReversedChanged, while
 * SetReversedSilently changes it without that call, so syncing from parameters does not write
 * back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Radio;
using Fenbetix.Core.Setup;

namespace Fenbetix.ViewModels.Radio;

/// <summary>
/// 수신기 채널 1개의 화면 상태.
/// </summary>
/// <remarks>
/// 현재 PWM·해석값은 계속 갱신되고, 보정값은 <c>MainViewModel</c>이 로드한 파라미터에서 읽어 넣는다.
/// 채널마다 <b>작동 방향을 뒤집을 수 있는 스위치</b>를 둔다.
/// 그 방향이 바뀌는 원리는 <see cref="RadioLayout.NormalizeStick"/> 설명에 정리했다.
/// </remarks>
public sealed partial class RadioChannelItemViewModel : ObservableObject
{
    /// <summary>
    /// Read by OnIsReversedChanged. It is true only while SetReversedSilently is assigning.
    /// </summary>
    private bool _suppressReversedCallback;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private double _currentPwm;

    [ObservableProperty]
    private string _currentPwmText;

    [ObservableProperty]
    private string _extraText;

    [ObservableProperty]
    private double? _observedMin;

    [ObservableProperty]
    private double? _observedTrim;

    [ObservableProperty]
    private double? _observedMax;

    [ObservableProperty]
    private double? _calibratedMin;

    [ObservableProperty]
    private double? _calibratedTrim;

    [ObservableProperty]
    private double? _calibratedMax;

    [ObservableProperty]
    private bool _isReversed;

    [ObservableProperty]
    private bool _isPitch;

    [ObservableProperty]
    private bool _isReversedBusy;

    /// <summary>
    /// 컨스트럭터. ChannelNumber는 1부터 시작한다.
    /// </summary>
    public RadioChannelItemViewModel(int channelNumber, Action<RadioChannelItemViewModel, bool>? onReversedChanged = null)
    {
        ChannelNumber = channelNumber;
        // Starts with roll 1, pitch 2, throttle 3, yaw 4 and flight mode 6 until the first update
        // supplies the real mapping.
        Name = RadioLayout.GetChannelName(channelNumber, 1, 2, 3, 4, 6);
        // These fields are set directly, so no change notifications fire during construction.
        _currentPwm = RadioLayout.DefaultCenterPwm;
        _currentPwmText = "1500 µs";
        _extraText = string.Empty;
        HasCalibration = channelNumber <= RadioLayout.CalibratedChannelCount;
        OnReversedChanged = onReversedChanged;
    }

    /// <summary>채널 번호(1 기반).</summary>
    public int ChannelNumber { get; }

    /// <summary>보정 가능 여부(RC1~8만 <c>RCn_MIN/TRIM/MAX</c>·<c>RCn_REVERSED</c>가 있다).</summary>
    public bool HasCalibration { get; }

    /// <summary>방향 반전 전환 시 호출(<c>RCn_REVERSED</c> 반영).</summary>
    public Action<RadioChannelItemViewModel, bool>? OnReversedChanged { get; set; }

    /// <summary>
    /// 피치 채널이면서 보정 대상일 때 안내를 표시할지.
    /// </summary>
    public bool ShowPitchNotice => IsPitch && HasCalibration;

    /// <summary>텔레메트리를 비워 값을 '알 수 없음'으로 표시한다.</summary>
    public void ResetTelemetry()
    {
        CurrentPwm = RadioLayout.DefaultCenterPwm;
        CurrentPwmText = "—";
        ExtraText = string.Empty;
    }

    /// <summary>반전 콜백(파라미터 쓰기)을 부르지 않고 반전 상태만 바꾼다.</summary>
    public void SetReversedSilently(bool reversed)
    {
        _suppressReversedCallback = true;
        try
        {
            IsReversed = reversed;
        }
        finally
        {
            // Reset in finally, so a throwing handler cannot leave later user toggles silenced.
            _suppressReversedCallback = false;
        }
    }

    /// <summary>PWM(µs)을 갱신하고, 종류에 맞는 해석값을 <see cref="ExtraText"/>에 낸다.</summary>
    public void UpdateTelemetry(
        double pwm,
        MainViewModel owner,
        int rollCh,
        int pitchCh,
        int throttleCh,
        int yawCh,
        int flightModeCh)
    {
        CurrentPwm = pwm;
        CurrentPwmText = $"{pwm:0} µs";

        // 채널 배치가 바뀔 수 있으므로 갱신할 때마다 이름을 다시 계산한다.
        Name = RadioLayout.GetChannelName(ChannelNumber, rollCh, pitchCh, throttleCh, yawCh, flightModeCh);
        IsPitch = ChannelNumber == pitchCh;
        // ShowPitchNotice is computed from IsPitch, so its change must be raised by hand.
        OnPropertyChanged(nameof(ShowPitchNotice));

        // When parameters are loaded but the channel is past the calibrated range, the calibrated
        // values are left as they are.
        if (HasCalibration && owner.HasParameters)
        {
            ParameterRowViewModel? minRow = owner.FindParameter($"RC{ChannelNumber}_MIN");
            ParameterRowViewModel? trimRow = owner.FindParameter($"RC{ChannelNumber}_TRIM");
            ParameterRowViewModel? maxRow = owner.FindParameter($"RC{ChannelNumber}_MAX");
            ParameterRowViewModel? reversedRow = owner.FindParameter($"RC{ChannelNumber}_REVERSED");
            CalibratedMin = minRow?.Value;
            CalibratedTrim = trimRow?.Value;
            CalibratedMax = maxRow?.Value;
            // 반전 쓰기가 진행 중이 아니면 표시는 파라미터의 실제 값을 따른다.
            if (reversedRow is not null && !IsReversedBusy)
            {
                // Any nonzero parameter value counts as reversed; for example, 1 gives true.
                SetReversedSilently(reversedRow.Value != 0d);
            }
        }
        else if (!owner.HasParameters)
        {
            CalibratedMin = null;
            CalibratedTrim = null;
            CalibratedMax = null;
        }

        // Every interpreted reading below is replaced by a dash when the PWM counts as no signal.
        bool noSignal = RadioLayout.IsNoSignal(pwm);
        // Missing calibration falls back to defaults: channel 3 uses the 1–4 endpoints, channel 7
        // uses the 5–8 ones, and trim uses the default center.
        double min = CalibratedMin
            ?? (ChannelNumber <= 4
                ? RadioLayout.DefaultMinPwm1To4
                : RadioLayout.DefaultMinPwm5To8);
        double trim = CalibratedTrim ?? RadioLayout.DefaultCenterPwm;
        double max = CalibratedMax
            ?? (ChannelNumber <= 4
                ? RadioLayout.DefaultMaxPwm1To4
                : RadioLayout.DefaultMaxPwm5To8);

        // Checks run in a fixed order (throttle, channel 5, flight mode, roll, pitch, yaw), so a
        // channel that holds two roles shows only the first.
        if (ChannelNumber == throttleCh)
        {
            ExtraText = noSignal
                ? "—"
                : $"{RadioLayout.CalculateThrottlePercent(pwm, min, max, IsReversed)}%";
            return;
        }

        if (ChannelNumber == 5)
        {
            ArmSwitchPosition position = RadioLayout.EvaluateArmSwitch(pwm);
            ExtraText = noSignal
                ? "—"
                : position == ArmSwitchPosition.ArmRequested
                    && owner.IsConnected
                    && !owner.IsArmedNow
                        // ArduPilot은 누른 상태에서 시작되는 시동 요청을 무시한다.
                        ? "켜짐 · 시동 안 됨 — 내렸다 올리세요"
                        : RadioLayout.GetArmSwitchText(position);
            return;
        }

        if (ChannelNumber == flightModeCh)
        {
            if (noSignal)
            {
                ExtraText = "—";
                return;
            }
            // For slot 3, the parameter FLTMODE3 is looked up and its value is truncated to int
            // before the name lookup. A missing row shows a fixed placeholder.
            int slot = FlightModeSlots.CalculateSlot(pwm);
            // 파라미터가 로드됐으면 슬롯의 비행 모드 이름을 펌웨어에 맞춰 붙이고, 아니면 번호만 낸다.
            if (owner.HasParameters)
            {
                ParameterRowViewModel? modeRow = owner.FindParameter($"FLTMODE{slot}");
                string modeName = modeRow is not null
                    ? FlightModeChoices.GetModeName((int)modeRow.Value, owner.FirmwareProtocolRevision)
                    : "미로드";
                ExtraText = $"슬롯 {slot} ({modeName})";
            }
            else
            {
                ExtraText = $"슬롯 {slot}";
            }
            return;
        }

        if (ChannelNumber == rollCh)
        {
            // The format keeps an explicit sign: 0.5 prints "+0.50", -0.25 prints "-0.25" and zero
            // prints "0.00".
            ExtraText = noSignal
                ? "—"
                : RadioLayout.NormalizeStick(pwm, min, trim, max, IsReversed, false)
                    .ToString("+0.00;-0.00;0.00");
            return;
        }

        if (ChannelNumber == pitchCh)
        {
            // Same as roll, except that true is passed as the final flag.
            ExtraText = noSignal
                ? "—"
                : RadioLayout.NormalizeStick(pwm, min, trim, max, IsReversed, true)
                    .ToString("+0.00;-0.00;0.00");
            return;
        }

        if (ChannelNumber == yawCh)
        {
            ExtraText = noSignal
                ? "—"
                : RadioLayout.NormalizeStick(pwm, min, trim, max, IsReversed, false)
                    .ToString("+0.00;-0.00;0.00");
            return;
        }

        // Channels with no mapped role show no extra text.
        ExtraText = string.Empty;
    }

    /// <summary>관측된 최소·중앙·최대를 기록한다.</summary>
    public void SetObserved(int? min, int? trim, int? max)
    {
        ObservedMin = min;
        ObservedTrim = trim;
        ObservedMax = max;
    }

    /// <summary>관측된 최소·중앙·최대를 버린다.</summary>
    public void ResetObserved()
    {
        ObservedMin = null;
        ObservedTrim = null;
        ObservedMax = null;
    }

    /// <summary>
    /// Called by the generated setter only when the value actually changes, so assigning the
    /// current value never triggers the callback.
    /// </summary>
    partial void OnIsReversedChanged(bool value)
    {
        if (_suppressReversedCallback)
        {
            return;
        }
        OnReversedChanged?.Invoke(this, value);
    }
}
