using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Core.Setup;

/// <summary>
/// 페일세이프 하나에 붙은 선택지. 기록할 값과 그 설명을 담는다.
/// </summary>
/// <param name="Value">실제로 기록할 값.</param>
/// <param name="Label">목록에 보여 주는 짧은 설명.</param>
public sealed record FailsafeOption(int Value, string Label)
{
    /// <summary>목록에 그대로 보여 주는 한 줄("값: 설명").</summary>
    public string DisplayText => $"{Value}: {Label}";
}

/// <summary>
/// 페일세이프 선택지. 배터리·GCS·스로틀 페일세이프마다 펌웨어 동작 판에 맞는 번호와 뜻을 준다.
/// </summary>
/// <remarks>
/// 같은 번호가 펌웨어 판마다 다르게 동작한다. 판을 모르면 뜻을 적지 않은 자리 목록을 주고,
/// <see cref="RevisionNotice"/>가 그 이유를 안내한다.
/// </remarks>
public static class FailsafeChoices
{
    /// <summary>
    /// GCS 페일세이프는 지상국이 한 번 잡힌 뒤에야 동작한다는 안내.
    /// </summary>
    public const string GcsFailsafeWarning =
        "지상국이 한 번 잡힌 뒤 연결이 FS_GCS_TIMEOUT초 끊기면 실제로 동작합니다. GCS를 껐다 켜도 발동합니다.";

    /// <summary>옵티컬 플로우 종류를 담는 파라미터의 이름.</summary>
    public const string FlowTypeParameter = "FLOW_TYPE";

    /// <summary>이 값이면 <see cref="FlowTypeParameter"/>에서 옵티컬 플로우를 쓴다.</summary>
    public const int FlowTypeMavlink = 5;

    /// <summary>
    /// 이 표가 뜻을 아는 FC 규약 판들(<see cref="FcFirmwareVersion.SupportedProtocolRevisions"/>).
    /// </summary>
    public static IReadOnlyList<int> KnownRevisions => FcFirmwareVersion.SupportedProtocolRevisions;

    /// <summary>
    /// 옵티컬 플로우를 쓸 때(<see cref="FlowTypeMavlink"/>) 페일세이프 동작이 어떻게 바뀌는지 알리는 문구. 플로우를 쓰지
    /// 않으면 null.
    /// </summary>
    public static string? FlowNotice(double? flowType) => flowType is { } type && Math.Round(type) == FlowTypeMavlink
        ? "옵티컬 플로우 사용 중(FLOW_TYPE 5): RTL은 플로우로 할 수 없어 'RTL'을 고른 페일세이프도 착륙합니다. 플로우가 0.5초 끊기면 LOITER는 ALT_HOLD로 내려갑니다."
        : null;

    /// <summary>
    /// 페일세이프 종류와 FC 규약 판에 맞는 선택지 목록. 동작 판을 모르면 0~5의 뜻 모름 자리 목록을 준다.
    /// </summary>
    public static IReadOnlyList<FailsafeOption> Options(FailsafeKind kind, int? revision) =>
        (kind, FcFirmwareVersion.BehaviorRevision(revision)) switch
        {
            (FailsafeKind.Battery, 2) =>
            [
                new FailsafeOption(0, "없음"),
                new FailsafeOption(1, "착륙"),
                new FailsafeOption(2, "시동 해제"),
            ],
            (FailsafeKind.Gcs, 2) =>
            [
                new FailsafeOption(0, "끔"),
                new FailsafeOption(1, "착륙"),
                new FailsafeOption(2, "시동 해제"),
            ],
            (FailsafeKind.Throttle, 2) =>
            [
                new FailsafeOption(0, "끔"),
                new FailsafeOption(1, "착륙"),
                new FailsafeOption(2, "착륙(조종자 복구 허용)"),
            ],
            (FailsafeKind.Battery, 3) =>
            [
                new FailsafeOption(0, "없음"),
                new FailsafeOption(1, "착륙"),
                new FailsafeOption(2, "RTL(불가하면 착륙)"),
                new FailsafeOption(3, "RTL(불가하면 착륙)"),
                new FailsafeOption(4, "RTL(불가하면 착륙)"),
                new FailsafeOption(5, "정지(시동 해제)"),
            ],
            (FailsafeKind.Gcs, 3) =>
            [
                new FailsafeOption(0, "끔"),
                new FailsafeOption(1, "RTL"),
                new FailsafeOption(2, "RTL"),
                new FailsafeOption(3, "RTL"),
                new FailsafeOption(4, "RTL"),
                new FailsafeOption(5, "착륙"),
            ],
            (FailsafeKind.Throttle, 3) =>
            [
                new FailsafeOption(0, "끔"),
                new FailsafeOption(1, "RTL(GPS·헤딩·홈 없으면 착륙)"),
                new FailsafeOption(2, "착륙, 링크가 돌아오면 반환"),
            ],
            _ => [.. Enumerable.Range(0, 6).Select(v => new FailsafeOption(v, "뜻 모름 — 펌웨어 판 확인 필요"))],
        };

    /// <summary>
    /// 페일세이프 번호의 뜻을 보여 주지 않는 이유를 알리는 문구. 판을 모르거나 이 프로그램이 모르는 판일 때 문구를 주고,
    /// 알려진 판이면 null.
    /// </summary>
    public static string? RevisionNotice(int? revision)
    {
        // A missing revision gets its own message, apart from an unrecognised one, because there
        // is nothing to compare against KnownRevisions.
        if (revision is not { } r)
        {
            // The example matches the Options tables. Under behavior 2, battery value 2 disarms.
            // Under behavior 3, it means RTL.
            return "FC가 펌웨어 판을 알려 주지 않아 페일세이프 번호의 뜻을 표시하지 않습니다. 같은 번호가 펌웨어 판마다 다르게 동작합니다(예: 2가 시동 해제 또는 RTL).";
        }

        // Only a revision listed in SupportedProtocolRevisions returns null. Any other number,
        // including zero or negative, gets the update notice. This test uses the raw revision,
        // while Options first maps it through BehaviorRevision, so the notice and the option list
        // are decided separately.
        return !KnownRevisions.Contains(r)
            ? $"FC 규약 판 {revision}은 이 xgcs가 모르는 판이라 페일세이프 번호의 뜻을 표시하지 않습니다. xgcs를 업데이트하세요."
            : null;
    }
}
