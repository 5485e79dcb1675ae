namespace Fenbetix.Core.Tuning;

/// <summary>튜닝·텔레메트리 그래프의 색, 시간 창 선택지, 채널 묶음 프리셋.</summary>
public static class TuningChartPresets
{
    /// <summary>차트 표시 시간 창 선택지(초).</summary>
    public static IReadOnlyList<double> TimeWindowOptions { get; } = [5d, 10d, 30d, 60d];

    static readonly (byte R, byte G, byte B)[] Palette =
    [
        (0x4F, 0xC3, 0xF7), (0xFF, 0xB7, 0x4D), (0x81, 0xC7, 0x84), (0xE5, 0x73, 0x73),
        (0xBA, 0x68, 0xC8), (0xFF, 0xF1, 0x76), (0x4D, 0xB6, 0xAC), (0xF0, 0x62, 0x92),
        (0xA1, 0x88, 0x7F), (0x90, 0xA4, 0xAE),
    ];

    /// <summary>순서 번호의 선 색. 팔레트를 돌아가며 쓴다.</summary>
    public static (byte R, byte G, byte B) GetColorForIndex(int index) =>
        Palette[((index % Palette.Length) + Palette.Length) % Palette.Length];

    /// <summary>자세 각도(att.roll·att.pitch·att.yaw).</summary>
    public static bool IsAttitudeChannel(string channel) => channel.StartsWith("att.", StringComparison.Ordinal);

    /// <summary>자이로 각속도(imu.gyro_*·imu1.gyro_*).</summary>
    public static bool IsGyroChannel(string channel) =>
        channel.StartsWith("imu", StringComparison.Ordinal) && channel.Contains(".gyro_", StringComparison.Ordinal);

    /// <summary>자이로 진동 지표(vibe.*).</summary>
    public static bool IsVibrationChannel(string channel) => channel.StartsWith("vibe.", StringComparison.Ordinal);
}
