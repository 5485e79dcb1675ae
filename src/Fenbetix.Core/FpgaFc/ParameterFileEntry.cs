namespace Fenbetix.Core.FpgaFc;

/// <summary>매개변수 파일의 한 항목 — 이름, 값, 그 값이 적힌 줄 번호(1부터).</summary>
public sealed record ParameterFileEntry(string Name, double Value, int Line);
