namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 파라미터 목록의 찾기 칸 — 빈칸으로 나눈 낱말이 모두 이름·그룹·설명 중 어딘가에 들어 있어야 보인다.
/// </summary>
public static class ParameterNameFilter
{
    /// <summary>찾기 글을 낱말로 나눈다. 빈 글이면 빈 배열(모두 보임).</summary>
    public static string[] Parse(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>낱말마다 이름, 그룹, 설명 글 가운데 하나에 대소문자 구분 없이 들어 있으면 참.</summary>
    public static bool Matches(string name, string? group, IReadOnlyList<string> terms, string? searchText)
    {
        // Each term must appear in at least one of name, group or search text. A null group or
        // search text never matches.
        foreach (string term in terms)
        {
            if (!name.Contains(term, StringComparison.OrdinalIgnoreCase)
                && !(group?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(searchText?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false))
                return false;
        }

        // With no terms, such as from a blank search box, every parameter matches.
        return true;
    }
}
