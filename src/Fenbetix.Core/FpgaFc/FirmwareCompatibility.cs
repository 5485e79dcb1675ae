namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// FC 펌웨어 판을 텔레메트리에서 읽어 xgcs와 FC가 같은 규약을 쓰는지 확인한 결과.
/// 응답이 늦어질 수 있으므로 바로 판정하지 않고 잠시 "확인 중"으로 둔다.
/// 판이 규약과 다르면 경고를 붙인다. 펌웨어가 초판(707ab5d)이면 RC 보정 행렬이 실제 채널에 반영되지
/// 않고 비행 모드가 CH6 고정 3슬롯이다. 화면만 보고 그 판으로 비행하게 되지 않도록 하려는 것이다.
/// 연결 탭과 설정 탭의 문구를 이 한 곳에서 만든다. 따로 만들면 두 탭의 문구가 서로 달라진다.
/// </summary>
public static class FirmwareCompatibility
{
    /// <summary>연결 뒤 FC가 판을 알려 주기를 이 시간만큼 기다린 다음 "모름"으로 판정한다.</summary>
    public static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Checks run in priority order. A reported version wins over the timeout, so an answer that
    /// arrives after five seconds replaces the unknown verdict on the next call.
    /// </summary>
    public static (string Display, string Warning) Describe(bool isRealFc, FcFirmwareVersion? version, TimeSpan sinceConnected)
    {
        if (!isRealFc)
        {
            return ("시뮬레이터", "");
        }
        if (version is not null)
        {
            var warning = FcFirmwareVersion.SupportedProtocolRevisions.Contains(version.ProtocolRevision)
                ? ""
                : $"이 xgcs는 FC 규약 판 {string.Join("·", FcFirmwareVersion.SupportedProtocolRevisions)}용입니다. FC는 {version.ProtocolRevision}입니다 — 설정·라디오 탭의 표시가 맞지 않을 수 있습니다. xgcs를 업데이트하세요.";
            return (version.DisplayText, warning);
        }
        // The bound is inclusive: at 5.0 s the verdict becomes unknown, while at 4.9 s it still
        // reads as checking.
        if (sinceConnected >= AnswerWait)
        {
            return ("모름 (40ad722 이전)", "FC가 펌웨어 판을 알려 주지 않습니다. 40ad722 이전 판이면 비행 모드가 CH6 고정 3슬롯이고 RC 보정이 반영되지 않습니다. 펌웨어를 올리세요.");
        }
        return ("확인 중", "");
    }
}
