namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// <c>MAG_CAL_REPORT</c>가 돌려주는 캘리브레이션 결과.
/// </summary>
public sealed record MagCalResult(bool Success, float OffsetX, float OffsetY, float OffsetZ, float Fitness,
                                  bool Autosaved);
