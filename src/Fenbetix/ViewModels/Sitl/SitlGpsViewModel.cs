using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Sitl;

namespace Fenbetix.ViewModels.Sitl;

/// <summary>
/// 내장 GPS — 정한 위치를 UBX NAV-PVT로 10 Hz마다 GPS 포트(base+3)에 보낸다.
/// fc_sitl이 자체 GPS(SITL_GPS)를 쓰는 동안에는 보내지 않는다.
/// </summary>
public sealed partial class SitlGpsViewModel : SitlStreamViewModel
{
    private static readonly TimeSpan SendPeriod = TimeSpan.FromMilliseconds(100);

    /// <summary>GPS 시각의 기준(1980-01-06)과 UTC와의 윤초 차이.</summary>
    private static readonly DateTimeOffset GpsEpoch = new(1980, 1, 6, 0, 0, 0, TimeSpan.Zero);
    private const int GpsLeapSeconds = 18;

    public SitlGpsViewModel(SitlViewModel owner)
        : base(owner)
    {
    }

    [ObservableProperty]
    private double _latitude = 37.5665;

    [ObservableProperty]
    private double _longitude = 126.9780;

    /// <summary>해발 고도(m).</summary>
    [ObservableProperty]
    private double _altitude = 50;

    [ObservableProperty]
    private int _satellites = 12;

    /// <summary>SITL이 자체 GPS를 쓰면 켤 수 없다.</summary>
    public bool CanSend => !Owner.UsesBuiltInGps;

    /// <summary>지금 위치의 NAV-PVT 프레임(3D 고정).</summary>
    public override byte[] BuildFrame()
    {
        // GPS time of week in ms: ms since the GPS epoch plus 18 leap seconds, wrapped at one week
        // (604,800,000 ms). The result always fits in a uint.
        var tow = (uint)(((long)(DateTimeOffset.UtcNow - GpsEpoch).TotalMilliseconds + GpsLeapSeconds * 1000L) % (7L * 24 * 3600 * 1000));
        // Fix type 3 is the 3D fix. The satellite count is clamped to 0..255 to fit a byte.
        return UbxNavPvt.Build(new UbxNavPvtFix(tow, 3, (byte)Math.Clamp(Satellites, 0, 255), Latitude, Longitude, Altitude, 1000));
    }

    /// <summary>송신 여부·SITL_GPS·fc_sitl 실행 상태에 맞춰 송신을 시작하거나 멈춘다.</summary>
    public override async Task UpdateAsync()
    {
        // CanSend depends on owner state and raises no change of its own, so it is re-raised on
        // every update.
        OnPropertyChanged(nameof(CanSend));
        bool wanted = IsSendEnabled && CanSend && Owner.IsRunActive;
        // The GPS port is base+3. The idle text says why nothing is sent while SITL_GPS is in use.
        await SetSendingAsync(wanted, "GPS", Owner.RunPort + 3, SendPeriod, CanSend ? "보내지 않음" : "SITL_GPS를 쓰는 중 — 보내지 않음");
    }
}
