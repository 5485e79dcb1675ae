namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 초기화 미리보기. 보내기 전에 사용자에게 보여 줄 내용이다. 목록에 이름을 그대로 들고 가므로 "이 이름으로
/// 이 값을 보낸다"는 불변식을 표시 경로도 따른다.
/// </summary>
public sealed record ParameterResetPlan(
    IReadOnlyList<ParameterChange> Changes,
    int AlreadyDefaultCount,
    IReadOnlyList<string> KeptCalibration,
    IReadOnlyList<string> SkippedReadOnly,
    IReadOnlyList<string> NotInTable,
    IReadOnlyList<string> KeptMounting,
    IReadOnlyList<string> KeptBoardDefault);
