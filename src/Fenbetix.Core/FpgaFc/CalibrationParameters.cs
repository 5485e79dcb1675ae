namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 보정 명령(나침반·IMU·수평 보정)의 결과로 FC가 채우는 파라미터. 손으로 쓰지 않는다.
/// </summary>
public static class CalibrationParameters
{
    /// <summary>
    /// Exact length is required, so COMPASS_OFS_X matches, while COMPASS_OFS_X2 and the bare prefix
    /// do not.
    /// </summary>
    static readonly string[] Prefixes = ["COMPASS_OFS_", "INS_ACCOFFS_", "INS_ACCSCAL_", "INS_GYROFFS_", "AHRS_TRIM_"];

    /// <summary>보정 명령으로만 바뀌는 이름인지 — 접두어 뒤에 축 하나(X·Y·Z)가 붙는다.</summary>
    public static bool IsCalibrationOwned(string name) =>
        Prefixes.Any(p => name.Length == p.Length + 1
            && name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
            && char.ToUpperInvariant(name[^1]) is 'X' or 'Y' or 'Z');
}
