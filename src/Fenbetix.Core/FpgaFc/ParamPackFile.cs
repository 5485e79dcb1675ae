using System.Buffers.Binary;

namespace Fenbetix.Core.FpgaFc;

/// <summary>`param.pck` 한 항목의 형식.</summary>
public enum ParamPackType : byte
{
    /// <summary>
    /// Values are the low 4 bits of the kind byte. Parse rejects anything outside 1–4, and 0 stays
    /// free as page padding.
    /// </summary>
    Int8 = 1,
    Int16 = 2,
    Int32 = 3,
    Float = 4,
}

/// <summary>한 항목 — 값과 기본값(기본값이 들어 있는 파일일 때만).</summary>
/// <param name="Name">ASCII 이름 — 지원단에 적힌 그대로 쓰는 이름(최대 16바이트).</param>
public sealed record ParamPackEntry(string Name, double Value, ParamPackType Type, double? Default = null);

/// <summary>
/// `param.pck` 본문 — 바이트가 아니라 항목의 모임으로 다룬다.
/// </summary>
/// <param name="Entries">파일에 적힌 순서의 항목.</param>
/// <param name="NumParams">머리의 `num_params`.</param>
/// <param name="TotalParams">머리의 `total_params` — 항목 개수다.</param>
/// <param name="WithDefaults">magic이 0x671C(기본값이 들어 있음)인지.</param>
public sealed record ParamPackFile(IReadOnlyList<ParamPackEntry> Entries, int NumParams,
                                   int TotalParams, bool WithDefaults);
