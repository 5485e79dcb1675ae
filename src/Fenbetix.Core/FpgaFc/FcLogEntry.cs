namespace Fenbetix.Core.FpgaFc;

/// <summary><c>LOG_LIST</c>가 돌려주는 한 줄 — dataflash 파일 번호와 바이트 수.</summary>
public sealed record FcLogEntry(int Id, long Size);
