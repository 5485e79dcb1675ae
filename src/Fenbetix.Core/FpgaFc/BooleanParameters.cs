using System.Text.RegularExpressions;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 켬(1)/끔(0) 두 값만 갖는 파라미터 — 관리하는 목록만 따른다. 이름의 접두어나 값으로 짐작하지 않는다.
/// </summary>
public static partial class BooleanParameters
{
    /// <summary>
    /// Lookup ignores case. RC channels are matched by pattern instead, for example RC3_REVERSED or
    /// rc12_reversed.
    /// </summary>
    static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "COMPASS_USE", "INS_USE", "INS_USE2",
    };

    /// <summary>RC 채널 반전(<c>RCn_REVERSED</c>).</summary>
    [GeneratedRegex("^RC\\d+_REVERSED$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReversedPattern();

    /// <summary>켬/끔 스위치로 보여 줄 파라미터인지.</summary>
    public static bool IsBoolean(string name) => Names.Contains(name) || ReversedPattern().IsMatch(name);

    /// <summary>값이 정확히 0 또는 1인지 — FC가 가진 float 정밀도로 비교한다.</summary>
    public static bool IsOnOffValue(double value) => (float)value is 0f or 1f;
}
