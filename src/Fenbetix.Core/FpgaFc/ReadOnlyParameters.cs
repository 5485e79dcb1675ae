namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 쓰기가 막힌 파라미터의 이름 — 보정값과 FC가 칩에서 파생하는 값이다.
/// </summary>
public static class ReadOnlyParameters
{
    /// <summary>`XF_HW_ID` — 칩 DNA에서 FC가 파생한다.</summary>
    public const string HardwareId = "XF_HW_ID";

    /// <summary>보드 고유 번호(DNA) → 24비트 — DNA와 24·48비트 민 값의 XOR에서 아래 24비트를 취한다.</summary>
    public static uint HardwareIdFromDna(ulong dna) => (uint)((dna ^ (dna >> 24) ^ (dna >> 48)) & 0x00FF_FFFFUL);

    /// <summary>FC가 칩에서 파생하는 이름(`XF_HW_ID`)인지 — 보이지만 쓰기는 막는다.</summary>
    public static bool IsFirmwareOwned(string name) => string.Equals(name, HardwareId, StringComparison.OrdinalIgnoreCase);

    /// <summary>쓰기가 영영 막힌 이름이다 — 보정값이거나 지원단 소유(칩 DNA에서 나온다)다.</summary>
    public static bool IsNeverWritten(string name) => CalibrationParameters.IsCalibrationOwned(name) || IsFirmwareOwned(name);

    /// <summary>쓰기가 막힌 이유 글 — 막히지 않은 이름이면 빈 글.</summary>
    public static string ReasonOf(string name) =>
        CalibrationParameters.IsCalibrationOwned(name) ? "보정값 · 보정 명령으로만 바뀝니다"
            : IsFirmwareOwned(name) ? "보드 고유 번호 · FC가 칩에서 읽습니다"
                : string.Empty;
}
