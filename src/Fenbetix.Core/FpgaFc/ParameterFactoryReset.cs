using System.CodeDom.Compiler;
using System.Text.RegularExpressions;

using Fenbetix.Abstractions.Parameters;

namespace Fenbetix.Core.FpgaFc;

/// <summary>"모든 파라미터를 기본값으로" 계획 — 한 번에 보낼 변경 목록.</summary>
/// <remarks>
/// 표를 비우고 재부팅하는 방식이 아니라 파라미터마다 기본값으로 덮어쓰는 방식이다.
///
/// 계획은 데이터일 뿐이다. 여기서는 아무것도 보내지 않는다.
/// </remarks>
public static partial class ParameterFactoryReset
{
    /// <summary>기본값을 되돌리지 않는 보정값 — 센서와 짝을 이루는 값(재보정 없이 기본값으로 돌리면 보정이 무력해진다).</summary>
    [GeneratedRegex("^(COMPASS_OFS_[XYZ]|RC\\d+_(MIN|TRIM|MAX))$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KeptCalibrationPattern();

    /// <summary>체결 방향 — 실제 배치를 따르는 자세 파라미터라 "기본" 대상이 아니다.</summary>
    /// <remarks>
    /// 기본값으로 되돌리면 센서가 실제와 어긋난 방향으로 읽힌다. 그래서 공장 초기화 목록에서 제외한다.
    /// </remarks>
    [GeneratedRegex("^(AHRS_ORIENT|COMPASS_ORIENT)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MountingOrientationPattern();

    /// <summary>보드가 고르는 값 — 기본값으로 돌리면 안 된다.</summary>
    [GeneratedRegex("^(BATT_MONITOR|MOT_PWM_TYPE)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BoardDefaultPattern();

    public static bool IsBoardDefault(string name) => BoardDefaultPattern().IsMatch(name);

    public static bool IsMountingOrientation(string name) => MountingOrientationPattern().IsMatch(name);

    public static bool IsKeptCalibration(string name) => KeptCalibrationPattern().IsMatch(name);

    /// <summary>
    /// Each parameter lands in at most one list, in this order. Firmware-owned names are dropped
    /// without being counted. Names without a default are listed before any comparison. Only values
    /// that differ are sorted into the remaining lists.
    /// </summary>
    public static ParameterResetPlan Plan(IEnumerable<(ParameterDescriptor, double)> current, bool keepCalibration)
    {
        List<ParameterChange> changes = new List<ParameterChange>();
        List<string> kept = new List<string>();
        List<string> boardReadOnly = new List<string>();
        List<string> noDefault = new List<string>();
        List<string> band = new List<string>();
        List<string> boardDefault = new List<string>();
        int unchanged = 0;

        foreach ((ParameterDescriptor p, double v) in current)
        {
            // 소유권만 보고 가른다 — 쓰기 권한(p.IsReadOnly)으로 가르지 않는다.
            if (ReadOnlyParameters.IsFirmwareOwned(p.Name))
            {
                // These parameters appear in no list and are not counted as unchanged, so the
                // plan's totals can be smaller than the input.
                continue;
            }

            if (p.Default is not double d)
            {
                // 기본값을 모르는 건 "기본값으로" 할 수 없다는 뜻이다. 모른다는 것과 0이라는 것을 섞지 않는다.
                noDefault.Add(p.Name);
                continue;
            }

            // The FC holds floats, so compare at float precision. A default of 0.1 and a reported
            // 0.1f differ as doubles but match here.
            if ((float)v == (float)d)
            {
                unchanged++;
                continue;
            }

            // This check comes before the name rules, so a read-only name that also matches a
            // pattern is reported as unsendable.
            if (p.IsReadOnly || ReadOnlyParameters.IsNeverWritten(p.Name))
            {
                // 보드가 보고하는 값과 FC에 쓰지 않는 이름은 보낼 수 없는 값이다.
                boardReadOnly.Add(p.Name);
            }
            else if (IsMountingOrientation(p.Name))
            {
                band.Add(p.Name);
            }
            else if (IsBoardDefault(p.Name))
            {
                boardDefault.Add(p.Name);
            }
            else if (keepCalibration && IsKeptCalibration(p.Name))
            {
                kept.Add(p.Name);
            }
            else
            {
                changes.Add(new ParameterChange(p.Name, v, d));
            }
        }

        return new ParameterResetPlan(changes, unchanged, kept, boardReadOnly, noDefault, band, boardDefault);
    }
}
