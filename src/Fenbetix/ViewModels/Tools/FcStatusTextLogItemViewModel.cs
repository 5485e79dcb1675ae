/*
 * Wraps one FC status-text log entry for display, passing severity, text and warning flag straight
 * through and formatting only the timestamp.
 */
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels.Tools;

/// <summary>FC 텍스트 로그 한 줄 — 시각·심각도·본문을 표시용 글자로 둔다.</summary>
public sealed class FcStatusTextLogItemViewModel
{
    public FcStatusTextLogItemViewModel(FcStatusTextLogItem item)
    {
        Item = item;
    }

    public FcStatusTextLogItem Item { get; }

    public string TimeText => Item.Timestamp.ToLocalTime().ToString("HH:mm:ss");
    public string SeverityName => Item.SeverityName;
    public string Text => Item.DisplayText;
    public bool IsWarningOrWorse => Item.IsWarningOrWorse;
}
