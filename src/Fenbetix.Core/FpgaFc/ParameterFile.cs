using System.Globalization;
using System.Text;

using Fenbetix.Abstractions.Parameters;

namespace Fenbetix.Core.FpgaFc;

/// <summary>FC에서 읽은 값을 담는 .param — 주석 머리줄 뒤에 <c>이름,값</c> 줄이 이어진다.</summary>
/// <remarks>
/// Mission Planner 부류의 파일과 같은 2열 형식이다. 값은 FC가 float로 가진 그대로,
/// 되읽으면 같은 float이 되는 가장 짧은 글자열로 적는다.
/// </remarks>
public static class ParameterFile
{
    /// <summary>가져오기·내보내기 대화상자가 제안하는 확장자.</summary>
    public const string Extension = ".param";

    /// <summary>
    /// 읽은 표를 .param 문서로 만든다.
    /// </summary>
    /// <param name="readings">FC가 보고한 값 전부. 화면에서 아직 쓰지 않은 편집값은 들어오지 않는다 — 지금 FC에
    /// 들어 있는 것을 저장하는 기능이지, 만드는 도중의 화면을 저장하는 기능이 아니다.</param>
    /// <param name="appVersion">파일을 만든 프로그램의 버전(헤더용, 빈 문자열이면 줄을 생략).</param>
    /// <param name="tableHash">파일이 기대하는 파라미터 표 지문 — <see cref="ParameterTable.Hash"/>.</param>
    /// <param name="createdAt">파일을 만든 시각.</param>
    public static string Format(IEnumerable<ParameterReading> readings, string appVersion, uint tableHash,
        DateTimeOffset createdAt)
    {
        // Sorting by descriptor index makes the line order independent of input order, so two
        // backups of the same table list names alike.
        var ordered = readings.OrderBy(r => r.Descriptor.Index).ToArray();
        StringBuilder text = new StringBuilder();

        text.Append("# fenbetix 파라미터 백업").Append('\n');
        // The invariant culture and an explicit pattern keep the header the same on any system
        // locale. zzz writes the offset, for example +09:00.
        text.Append("# 만든 시각: ").Append(createdAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append('\n');
        if (ordered.Length > 0)
        {
            // 가장 이른 읽은 시각을 적어, 만든 시각보다 앞선 상태가 들어 있을 수 있음을 드러낸다. 빈 파일에는 적지 않는다.
            DateTimeOffset readAt = ordered.Min(r => r.ReadAt);
            text.Append("# FC에서 읽은 시각: ")
                .Append(readAt.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append('\n');
        }

        if (appVersion.Length > 0)
        {
            text.Append("# GCS: fenbetix ").Append(appVersion).Append('\n');
        }

        // X8 always gives eight uppercase hex digits, so 255 is written 0x000000FF.
        text.Append("# 파라미터 표 해시: 0x").Append(tableHash.ToString("X8", CultureInfo.InvariantCulture)).Append('\n');
        text.Append("# 개수: ").Append(ordered.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("# 값은 FC가 보고한 값이다. 화면에서 편집만 하고 쓰지 않은 값은 들어 있지 않다.").Append('\n');
        AppendLines(text, ordered);
        return text.ToString();
    }

    /// <summary>주석·머리줄 없이 <c>이름,값</c> 줄만. 진단·테스트용이다 — 파일에는 <see cref="Format"/>을 쓴다.</summary>
    public static string FormatLines(IEnumerable<ParameterReading> readings)
    {
        StringBuilder text = new StringBuilder();
        // Uses the same ordering as Format, so these lines match the body of a full file.
        AppendLines(text, readings.OrderBy(r => r.Descriptor.Index));
        return text.ToString();
    }

    private static void AppendLines(StringBuilder text, IEnumerable<ParameterReading> ordered)
    {
        foreach (ParameterReading reading in ordered)
        {
            // Values pass through float first, so a double 0.1 is written as 0.1 rather than
            // 0.10000000149011612.
            text.Append(reading.Descriptor.Name).Append(',').Append(FormatValue(reading.Value)).Append('\n');
        }
    }

    /// <summary>
    /// 값을 float 정밀도로, 되읽으면 같은 float이 되는 가장 짧은 글자열로 적는다.
    /// </summary>
    public static string FormatValue(double value) =>
        ((float)value).ToString("R", CultureInfo.InvariantCulture);

    /// <summary>저장 대화상자의 기본 파일 이름 — 지금 FC에 든 값이라는 것과 언제 값인지가 이름으로 보인다.</summary>
    public static string SuggestFileName(DateTimeOffset now) =>
        "fenbetix-params-" + now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + Extension;
}
