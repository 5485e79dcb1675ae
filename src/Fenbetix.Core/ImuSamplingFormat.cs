namespace Fenbetix.Core;

using System.Globalization;

/// <summary>
/// IMU 표집·전송·손실 표시 문구 — 수신부 표집과 출력률을
/// 한 줄로, 손실 카운트를 표시(문구 고정을 Core 테스트로 확정).
/// </summary>
public static class ImuSamplingFormat
{
    /// <summary>수신부 표집 속도(출력 주파수가 있으면 괄호로 병기). 측정값이
    /// 없거나 유한하지 않으면 "—", 0 이하면 "측정 중"(수치를 지어내지 않음).</summary>
    public static string Rate(double? sampleHz, double? outputHz)
    {
        if (sampleHz is not { } sample || !double.IsFinite(sample))
        {
            return "—";
        }
        // The "0" format rounds, so 99.6 shows as "100 Hz". Invariant culture keeps the text the
        // same in every locale.
        var rate = sample <= 0
            ? "측정 중"
            : $"{sample.ToString("0", CultureInfo.InvariantCulture)} Hz";
        return outputHz is { } output && double.IsFinite(output) && output > 0
            ? $"{rate} (출력 {output.ToString("0", CultureInfo.InvariantCulture)} Hz)"
            : rate;
    }

    /// <summary>누적 손실(값이 없거나 유한하지 않으면 "—").</summary>
    public static string Lost(double? lost)
    {
        return lost is { } value && double.IsFinite(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : "—";
    }

    /// <summary>상태 바의 IMU 칸 — 표집·손실 모두 비표시면 칸도 비운다.</summary>
    public static string Summary(double? sampleHz, double? outputHz, double? lost)
    {
        // If only one input is null, only that part shows "—", for example "IMU —, 손실 3".
        return sampleHz is null && lost is null
            ? "—"
            : $"IMU {Rate(sampleHz, outputHz)}, 손실 {Lost(lost)}";
    }
}
