namespace Fenbetix.Core.FpgaFc;

/// <summary>알려진 펌웨어 파라미터 표 하나 — 이름 목록 해시, 개수, 출처, 날짜.</summary>
public sealed record KnownParameterTable(uint Hash, int Count, string Source, string Date)
{
    /// <summary>
    /// E.g. Count 3, Hash 255, Source "fw" gives "3개 · 0x000000FF(fw)".
    /// </summary>
    public string Label => $"{Count}개 · 0x{Hash:X8}({Source})";
}
