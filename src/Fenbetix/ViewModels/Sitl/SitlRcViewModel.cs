using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Sitl;

namespace Fenbetix.ViewModels.Sitl;

/// <summary>
/// SITL 조종기 — 가상 스틱 두 개와 시동·모드 스위치를 SBUS 프레임으로 만들어 RC 포트(base+4)에 보낸다.
/// 송신을 켜고 fc_sitl이 실행 중일 때만 보낸다.
/// </summary>
public sealed partial class SitlRcViewModel : SitlStreamViewModel
{
    public SitlRcViewModel(SitlViewModel owner)
        : base(owner)
    {
    }

    [ObservableProperty]
    private double _roll = SitlRcChannels.StickCenter;

    [ObservableProperty]
    private double _pitch = SitlRcChannels.StickCenter;

    [ObservableProperty]
    private double _yaw = SitlRcChannels.StickCenter;

    /// <summary>스로틀은 놓아도 돌아가지 않는다 — 맨 아래에서 시작한다.</summary>
    [ObservableProperty]
    private double _throttle = SitlRcChannels.StickMin;

    /// <summary>시동 스위치(CH5) 위쪽.</summary>
    [ObservableProperty]
    private bool _isArmHigh;

    /// <summary>모드 슬롯 1~6(CH6).</summary>
    [ObservableProperty]
    private int _modeSlot = 1;

    public IReadOnlyList<string> ModeNames => SitlRcChannels.DefaultModeNames;

    /// <summary>지금 스틱·스위치의 SBUS 프레임.</summary>
    public override byte[] BuildFrame() =>
        SbusFrame.Build(SitlRcChannels.ToRaw(Roll, Pitch, Throttle, Yaw, IsArmHigh, ModeSlot));

    /// <summary>송신 여부와 fc_sitl 실행 상태에 맞춰 송신을 시작하거나 멈춘다.</summary>
    public override async Task UpdateAsync()
    {
        // There is no CanSend gate here, unlike GPS. RC is sent whenever it is enabled and a run
        // is active.
        bool wanted = IsSendEnabled && Owner.IsRunActive;
        // The RC port is base+4.
        await SetSendingAsync(wanted, "RC", Owner.RunPort + 4, SitlRcChannels.SendPeriod, "보내지 않음");
    }
}
