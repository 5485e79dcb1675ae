using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core.Tuning;
using Fenbetix.ViewModels.Tuning;

namespace Fenbetix.ViewModels;

/// <summary>
/// "조종 튜닝" 탭의 ViewModel. 파라미터 카드(롤/피치/요 각속도·각도·고도·필터)와 실시간 튜닝 차트의
/// 채널 목록을 가진다.
///
/// <para>파라미터는 Owner의 것을 쓴다 — TuningCardViewModel.Items는 Owner의 파라미터 값을 읽고 쓴다.</para>
/// </summary>
public sealed partial class TuningViewModel : ObservableObject, ILiveChartSource, IDisposable
{
    private bool _isDisposed;

    /// <summary>
    /// Channel names match case-insensitively, so a sample for "ATT.ROLL" updates the "att.roll"
    /// button instead of adding one.
    /// </summary>
    private readonly Dictionary<string, TuningChartChannelViewModel> _channelLookup =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by parameter name across all cards. If a name appears in two cards, the later card's
    /// item wins, and only that item takes part in roll-pitch linking.
    /// </summary>
    private readonly Dictionary<string, TuningItemViewModel> _parameterLookup =
        new(StringComparer.OrdinalIgnoreCase);

    public TuningViewModel(MainViewModel owner)
    {
        // Owner must be set before the cards are built, because every item and card captures it.
        Owner = owner;

        RateRollCard = CreateCard("롤 각속도 (Rate Roll)", TuningParameterNames.RateRollParameters);
        RatePitchCard = CreateCard("피치 각속도 (Rate Pitch)", TuningParameterNames.RatePitchParameters);
        RateYawCard = CreateCard("요 각속도 (Rate Yaw)", TuningParameterNames.RateYawParameters);
        AngleCard = CreateCard("자세 각도 (Angle)", TuningParameterNames.AngleParameters);
        AltitudeCard = CreateCard("고도 제어 (Altitude)", TuningParameterNames.AltitudeParameters);
        FilterCard = CreateCard("필터 & 스케줄러 (Filter)", TuningParameterNames.FilterParameters);

        // This order sets the order in which cards are reloaded and refreshed.
        AllCards = new[] { RateRollCard, RatePitchCard, RateYawCard, AngleCard, AltitudeCard, FilterCard };

        InitializeDefaultChannels();
        // Subscribing last means the handlers never see missing cards or a half-filled channel
        // table.
        Owner.PropertyChanged += OnOwnerPropertyChanged;
        Owner.TelemetryApplied += OnTelemetryApplied;
    }

    public MainViewModel Owner { get; }

    public TuningCardViewModel RateRollCard { get; }
    public TuningCardViewModel RatePitchCard { get; }
    public TuningCardViewModel RateYawCard { get; }
    public TuningCardViewModel AngleCard { get; }
    public TuningCardViewModel AltitudeCard { get; }
    public TuningCardViewModel FilterCard { get; }

    public IReadOnlyList<TuningCardViewModel> AllCards { get; }

    /// <summary>
    /// 차트에 그릴 채널 선택 버튼들이다. 목록에 없는 채널의 값이 들어오면 그 자리에서 버튼이 추가된다.
    /// </summary>
    public ObservableCollection<TuningChartChannelViewModel> AvailableChannels { get; } = new();

    public bool HasParameters => Owner.HasParameters;

    /// <summary>
    /// 파라미터를 아직 하나도 읽지 않은 상태일 때 띄우는 안내.
    /// </summary>
    public string NoParametersNotice =>
        "파라미터를 아직 읽지 않았습니다. 먼저 '파라미터' 탭에서 [전체 읽기]를 실행하세요.";

    /// <summary>쓰기 뒤 반응 확인과 플래시 저장에 대한 안내 문구.</summary>
    public string SaveToFlashNotice => "비행 전 프롭 없이 반응 확인, 저장은 플래시 저장";

    /// <summary>시동(Arm) 중일 때만 띄우는 쓰기 불가 안내.</summary>
    public string? ArmedWriteNotice =>
        Owner.IsArmed ? "시동 중에는 바꿀 수 없습니다. 시동을 끈 뒤 쓰세요." : null;

    /// <summary>
    /// 시동 중 안내가 뜨는지 — 뷰의 표시 여부 바인딩용.
    /// </summary>
    public bool HasArmedWriteNotice => Owner.IsArmed;

    /// <summary>
    /// 차트 이벤트: 데이터가 도착하거나 버튼이 눌려 새로그리기가 필요할 때 발생합니다.
    /// </summary>
    public event Action? RequestChartRedraw;

    /// <summary>
    /// 차트가 직접 읽는 채널 목록.
    /// </summary>
    public IReadOnlyList<ILiveChartSeries> ChartSeries => AvailableChannels;

    /// <summary>차트 표시 시간 창 선택지.</summary>
    public IReadOnlyList<double> TimeWindowOptions => TuningChartPresets.TimeWindowOptions;

    /// <summary>차트가 화면에 보이는지 — 보일 때만 새로그리기를 요청한다.</summary>
    public bool IsChartVisible { get; set; }

    /// <summary>차트 데이터가 바뀔 때마다 올라가는 버전 번호.</summary>
    public long DataVersion { get; private set; }

    [ObservableProperty]
    private double _selectedTimeWindow = 10d;

    /// <summary>롤-피치 연동: 켜져 있는 동안 롤 칸의 편집이 짝이 되는 피치 칸에 그대로 옮겨진다.</summary>
    [ObservableProperty]
    private bool _isRollPitchLinked;

    /// <summary>
    /// Turning the link off copies nothing back, so the pitch fields keep the values copied into
    /// them.
    /// </summary>
    partial void OnIsRollPitchLinkedChanged(bool value)
    {
        if (!value)
        {
            return;
        }
        // 켜는 순간 롤 칸의 편집 값을 피치 칸에 펼친다.
        foreach (var rollName in TuningParameterNames.RateRollParameters)
        {
            if (TuningParameterRules.TryGetLinkedPitchParameter(rollName, out var pitchName)
                && _parameterLookup.TryGetValue(rollName, out var rollItem)
                && _parameterLookup.TryGetValue(pitchName, out var pitchItem))
            {
                pitchItem.SetEditTextInternally(rollItem.EditText);
            }
        }
        // The angle roll P is linked separately because the loop above only walks the rate-roll
        // names.
        if (TuningParameterRules.TryGetLinkedPitchParameter("ATC_ANG_RLL_P", out var anglePitch)
            && _parameterLookup.TryGetValue("ATC_ANG_RLL_P", out var angleRoll)
            && _parameterLookup.TryGetValue(anglePitch, out var angleP))
        {
            angleP.SetEditTextInternally(angleRoll.EditText);
        }
    }

    [ObservableProperty]
    private bool _isPaused;

    [RelayCommand]
    public void ReloadAll()
    {
        foreach (var card in AllCards)
        {
            card.ReloadFromOwner();
        }
        // HasParameters only forwards Owner's value, so its change has to be raised here.
        OnPropertyChanged(nameof(HasParameters));
    }

    private TuningCardViewModel CreateCard(string title, IReadOnlyList<string> parameterNames)
    {
        var items = new List<TuningItemViewModel>(parameterNames.Count);
        foreach (var name in parameterNames)
        {
            var description = TuningParameterNames.GetDescription(name);
            var item = new TuningItemViewModel(Owner, name, description,
                OnItemEditChanged,
                OnParameterWritten);
            items.Add(item);
            _parameterLookup[name] = item;
        }

        return new TuningCardViewModel(Owner, title, items, OnParameterWritten);
    }

    /// <summary>한 값의 쓰기가 성공한 직후 카드 안내를 갱신한다.</summary>
    private void OnParameterWritten()
    {
        OnPropertyChanged(nameof(SaveToFlashNotice));
    }

    /// <summary>롤 칸이 바뀌면 연동 중일 때 피치 칸을 따라 옮긴다.</summary>
    private void OnItemEditChanged(TuningItemViewModel item)
    {
        // Only fields with a linked pitch name are copied; every other field ignores the link.
        if (!IsRollPitchLinked)
        {
            return;
        }
        if (TuningParameterRules.TryGetLinkedPitchParameter(item.Name, out var pitchName)
            && _parameterLookup.TryGetValue(pitchName, out var pitch))
        {
            pitch.SetEditTextInternally(item.EditText);
        }
    }

    /// <summary>
    /// 기본 채널 목록을 만든다. 표시 이름은 "채널 (한글 요약)" 형식이다.
    /// </summary>
    private void InitializeDefaultChannels()
    {
        (string Name, string DisplayName, string Unit, bool IsSelected)[] defaults = new[]
        {
            ("att.roll", "att.roll (롤)", "°", true),
            ("att.pitch", "att.pitch (피치)", "°", true),
            ("att.yaw", "att.yaw (요)", "°", false),

            ("sys.ctrl_us", "sys.ctrl_us (루프 소요시간)", "us", false),
            ("sys.ctrl_hz", "sys.ctrl_hz (루프 주파수)", "Hz", false),

            ("servo.out1", "servo.out1 (모터 1)", "us", false),
            ("servo.out2", "servo.out2 (모터 2)", "us", false),
            ("servo.out3", "servo.out3 (모터 3)", "us", false),
            ("servo.out4", "servo.out4 (모터 4)", "us", false),

            ("rc.ch1", "rc.ch1 (에일러론)", "us", false),
            ("rc.ch2", "rc.ch2 (엘리베이터)", "us", false),
            ("rc.ch3", "rc.ch3 (스로틀)", "us", false),
            ("rc.ch4", "rc.ch4 (러더)", "us", false),

            ("imu.acc_x", "imu.acc_x (가속도 X)", "m/s²", false),
            ("imu.acc_y", "imu.acc_y (가속도 Y)", "m/s²", false),
            ("imu.acc_z", "imu.acc_z (가속도 Z)", "m/s²", false),
            ("imu.gyro_x", "imu.gyro_x (자이로 X)", "°/s", false),
            ("imu.gyro_y", "imu.gyro_y (자이로 Y)", "°/s", false),
            ("imu.gyro_z", "imu.gyro_z (자이로 Z)", "°/s", false),

            ("vibe.x", "vibe.x (자이로 진동 지표 X)", "rad/s", false),
            ("vibe.y", "vibe.y (자이로 진동 지표 Y)", "rad/s", false),
            ("vibe.z", "vibe.z (자이로 진동 지표 Z)", "rad/s", false),
        };

        for (int i = 0; i < defaults.Length; i++)
        {
            var entry = defaults[i];
            // The colour is taken from the list position, so the defaults use palette entries 0 to
            // 21 in order.
            var (r, g, b) = TuningChartPresets.GetColorForIndex(i);
            var channel = new TuningChartChannelViewModel(
                entry.Name, entry.DisplayName, entry.Unit, Color.FromRgb(r, g, b),
                entry.IsSelected, OnChannelSelectionChanged);
            AvailableChannels.Add(channel);
            _channelLookup[entry.Name] = channel;
        }
    }

    /// <summary>
    /// 버튼이 켜지거나 꺼지면 새로그리기를 요청합니다.
    /// </summary>
    private void OnChannelSelectionChanged()
    {
        // The version is bumped even while the chart is hidden or paused, so a later redraw picks
        // up the new selection.
        DataVersion++;
        if (IsChartVisible && !IsPaused)
        {
            RequestChartRedraw?.Invoke();
        }
    }

    /// <summary>
    /// 텔레메트리 값이 들어올 때 호출됩니다. 버튼이 없는 채널은 그 자리에서 만든다.
    /// </summary>
    private void OnTelemetryApplied(TelemetrySample sample)
    {
        // Samples arriving after Dispose are dropped.
        if (_isDisposed)
        {
            return;
        }
        if (!_channelLookup.TryGetValue(sample.Channel, out var channel))
        {
            // A new channel takes its colour index from the current count, so it carries on the
            // palette after the defaults and earlier additions.
            var (r, g, b) = TuningChartPresets.GetColorForIndex(AvailableChannels.Count);
            var unit = sample.Unit;
            var displayName = sample.Channel;
            // Vibration channels get a fixed unit and a descriptive name. This applies only when
            // the button is created.
            if (TuningChartPresets.IsVibrationChannel(sample.Channel))
            {
                unit = "rad/s";
                displayName = sample.Channel + " (자이로 진동 지표(원시−필터))";
            }
            channel = new TuningChartChannelViewModel(
                sample.Channel, displayName, unit, Color.FromRgb(r, g, b),
                false, OnChannelSelectionChanged);
            AvailableChannels.Add(channel);
            _channelLookup[sample.Channel] = channel;
        }
        // The latest value is shown even while paused; only the time series stops growing.
        channel.UpdateValue(sample.Value, sample.Unit);

        if (!IsPaused)
        {
            channel.TimeSeriesBuffer.Add(sample.ReceivedAt, sample.Value);
            // Pruning uses the current window on every sample, so a changed window takes effect
            // with the next sample.
            channel.TimeSeriesBuffer.PruneOutsideWindow(SelectedTimeWindow);

            // 차트가 보일 때만 새로그리기를 요청한다.
            if (IsChartVisible)
            {
                DataVersion++;
                RequestChartRedraw?.Invoke();
            }
        }
    }

    [RelayCommand]
    public void ApplyPresetAttitude()
    {
        foreach (var channel in AvailableChannels)
        {
            // Presets also deselect every channel that does not match, not just select the
            // matching ones.
            channel.IsSelected = TuningChartPresets.IsAttitudeChannel(channel.Channel);
        }
    }

    [RelayCommand]
    public void ApplyPresetGyro()
    {
        foreach (var channel in AvailableChannels)
        {
            channel.IsSelected = TuningChartPresets.IsGyroChannel(channel.Channel);
        }
    }

    [RelayCommand]
    public void ApplyPresetVibration()
    {
        foreach (var channel in AvailableChannels)
        {
            channel.IsSelected = TuningChartPresets.IsVibrationChannel(channel.Channel);
        }
    }

    /// <summary>
    /// 모든 채널의 차트 기록을 지운다.
    /// </summary>
    [RelayCommand]
    public void ClearChart()
    {
        foreach (var channel in AvailableChannels)
        {
            channel.TimeSeriesBuffer.Clear();
        }
        DataVersion++;
        // Clearing always asks for a redraw, even when the chart is hidden or paused.
        RequestChartRedraw?.Invoke();
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reloading with preserved edits keeps unsent user input when the parameter table
        // refreshes.
        if (e.PropertyName is nameof(MainViewModel.HasParameters) or nameof(MainViewModel.Parameters))
        {
            // 파라미터가 바뀌면 편집을 보존하며 각 칸을 다시 읽는다.
            ReloadAllPreservingEdits();
        }
        else if (e.PropertyName is nameof(MainViewModel.IsConnected) or nameof(MainViewModel.IsBusy)
                                  or nameof(MainViewModel.IsArmed))
        {
            // 링크/접속·비행 상태는 편집 칸 값과 무관하니 편집을 보존하고 쓰기 가능 여부만 다시 판정한다.
            // 시동 상태 변화는 안내 문구도 갱신한다.
            foreach (var card in AllCards)
            {
                card.RefreshWriteState();
            }
            // Only the arm state affects the notice texts; connection and busy changes just
            // recheck the write buttons.
            if (e.PropertyName == nameof(MainViewModel.IsArmed))
            {
                OnPropertyChanged(nameof(ArmedWriteNotice));
                OnPropertyChanged(nameof(HasArmedWriteNotice));
            }
        }
    }

    private void ReloadAllPreservingEdits()
    {
        foreach (var card in AllCards)
        {
            card.ReloadPreservingEdits();
        }
        OnPropertyChanged(nameof(HasParameters));
    }

    public void Dispose()
    {
        // Dispose can be called more than once; the handlers are removed only the first time.
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;

        Owner.TelemetryApplied -= OnTelemetryApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }
}
