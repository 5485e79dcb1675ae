using System.Globalization;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 파라미터 상세 화면을 위한 읽기 전용 묶음.
/// 여기 있는 숫자와 글자는 <see cref="ParameterMetadata" />에서 복사한 값이지 사람이
/// 손으로 고친 값이 아니다.
/// </summary>
public sealed record ParameterDetails
{
    public string? Title { get; init; }

    /// <summary>한 줄짜리 요약(영어 원문). 모르면 <c>null</c>.</summary>
    public string? Summary { get; init; }

    /// <summary>상세 설명(영어 원문). 모르면 <c>null</c>.</summary>
    public string? Description { get; init; }

    /// <summary>이 파라미터가 속한 그룹 제목.</summary>
    public string? GroupTitle { get; init; }

    public double? RecommendedMinimum { get; init; }

    public double? RecommendedMaximum { get; init; }

    public double? Increment { get; init; }

    /// <summary>가능한 값과 의미. 숫자 값 기준 오름차순.</summary>
    public IReadOnlyList<ParameterValueOption> Values { get; init; } = [];

    /// <summary>비트마스크 비트들. 비트 번호 기준 오름차순.</summary>
    public IReadOnlyList<ParameterBitOption> Bits { get; init; } = [];

    /// <summary>공중에서 바꿔도 되는지. <c>null</c>이면 출처가 정하지 않은 것이다.</summary>
    public bool? FlightTunable { get; init; }

    public bool? CalibrationOnly { get; init; }

    public bool? RebootRequired { get; init; }

    public string? Applies { get; init; }

    public string? ArdupilotCompat { get; init; }

    public IReadOnlyList<string> SeeAlso { get; init; } = [];

    public string? Note { get; init; }

    /// <summary>
    /// 권장 범위를 "0.001 ~ 0.5" 같은 한 줄로. FC는 이 범위 밖의 값을 거부하지 않는다. 사람이 판단할 수
    /// 있게 보여 줄 뿐이다.
    /// </summary>
    public string? RecommendedRangeText
    {
        get
        {
            // With both bounds the text is "lo ~ hi". With one bound it is "≥" or "≤", and with
            // neither it is null.
            if (RecommendedMinimum is { } lo && RecommendedMaximum is { } hi)
            {
                return $"{Format(lo)} ~ {Format(hi)}";
            }

            if (RecommendedMinimum is { } minimum)
            {
                return $"≥ {Format(minimum)}";
            }

            if (RecommendedMaximum is { } maximum)
            {
                return $"≤ {Format(maximum)}";
            }

            return null;
        }
    }

    /// <summary>
    /// 입력한 값이 권장 범위를 벗어났거나 정해진 선택지에 없으면 사람이 읽을 문장을 돌려준다. 범위 안이면
    /// <c>null</c>. <b>이 메서드는 값을 막지 않는다</b> — FC가 거부하지 않으므로 막을 근거도 없다.
    /// </summary>
    public string? RangeWarning(double value)
    {
        // Comparisons are done in float. Otherwise a value read back as float could trip a double
        // bound it rounds onto. For example, a maximum of 0.1 against 0.1f widened to
        // 0.100000001490116 would warn in double but is equal in float.
        var v = (float)value;
        // Range checks come before the option check, so a value that fails both gets the range
        // message.
        if (RecommendedMinimum is { } lo && v < (float)lo)
        {
            return $"권장 범위 {RecommendedRangeText} 밖입니다. FC는 거부하지 않지만 확인하세요.";
        }

        if (RecommendedMaximum is { } hi && v > (float)hi)
        {
            return $"권장 범위 {RecommendedRangeText} 밖입니다. FC는 거부하지 않지만 확인하세요.";
        }

        // An empty Values list means there are no fixed choices, so any in-range value passes.
        if (Values.Count > 0 && !Values.Any(o => (float)o.Value == v))
        {
            return "정해진 선택지에 없는 값입니다. FC는 거부하지 않지만 확인하세요.";
        }

        return null;
    }

    /// <summary>입력한 값에 해당하는 선택지. 없으면 <c>null</c>.</summary>
    public ParameterValueOption? OptionFor(double value) =>
        Values.FirstOrDefault(o => (float)o.Value == (float)value);

    /// <summary>
    /// 상세 화면용 묶음. 메타데이터에 없는 범위(<c>min</c>/<c>max</c>)는 건드리지 않는다 — ArduPilot의
    /// "recommended range"(<c>minimum</c>/<c>maximum</c>)와 FC의 하드웨어 범위는 다른 말이다.
    /// </summary>
    public static ParameterDetails From(ParameterMetadata meta, string? groupTitle)
    {
        ArgumentNullException.ThrowIfNull(meta);

        // Description prefers the long text. Value keys that do not parse or are not finite are
        // silently dropped. Bit keys must be plain digits (NumberStyles.None rejects signs and
        // spaces) and must fall in 0..23.
        return new ParameterDetails
        {
            Title = Clean(meta.Title),
            Summary = Clean(meta.Summary),
            Description = Clean(meta.LongDescription) ?? Clean(meta.Description),
            GroupTitle = Clean(groupTitle),
            RecommendedMinimum = Finite(meta.Minimum),
            RecommendedMaximum = Finite(meta.Maximum),
            Increment = Finite(meta.Increment),
            Values = (meta.Values ?? new Dictionary<string, string>())
                .Select(kv => double.TryParse(kv.Key, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                    && double.IsFinite(v) ? new ParameterValueOption(v, kv.Value) : null)
                .OfType<ParameterValueOption>()
                .OrderBy(o => o.Value)
                .ToArray(),
            Bits = (meta.Bitmask ?? new Dictionary<string, string>())
                .Select(kv => int.TryParse(kv.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var bit)
                    && bit is >= 0 and < 24 ? new ParameterBitOption(bit, kv.Value) : null)
                .OfType<ParameterBitOption>()
                .OrderBy(o => o.Bit)
                .ToArray(),
            FlightTunable = meta.FlightTunable,
            CalibrationOnly = meta.CalibrationOnly,
            RebootRequired = meta.RebootRequired,
            Applies = Clean(meta.Applies),
            ArdupilotCompat = Clean(meta.ArdupilotCompat),
            SeeAlso = (meta.SeeAlso ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToArray(),
            Note = Clean(meta.Note),
        };
    }

    /// <summary>
    /// Whitespace-only text becomes null, so the screen treats it as absent rather than blank.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// NaN and infinities become null and count as no bound.
    /// </summary>
    private static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;

    /// <summary>
    /// Invariant culture keeps '.' as the separator. The float cast makes the shown bound match the
    /// float comparison in RangeWarning.
    /// </summary>
    private static string Format(double value) => ((float)value).ToString(CultureInfo.InvariantCulture);
}
