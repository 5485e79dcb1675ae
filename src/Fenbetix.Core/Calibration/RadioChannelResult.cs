namespace Fenbetix.Core.Calibration;

/// <summary>수신기 채널 하나의 보정 결과. <see cref="Problem"/>가 있으면 유효하지 않다.</summary>
public sealed record RadioChannelResult(
    int Channel, int Min, int Trim, int Max, string? Problem)
{
    /// <summary>
    /// Valid only when Problem is null, whatever Min, Trim and Max hold.
    /// </summary>
    public bool IsValid => Problem is null;
}
