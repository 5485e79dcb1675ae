namespace Fenbetix.Core.FpgaFc;

/// <summary>FC 텍스트 메시지 — <c>FPGA_FC_STATUSTEXT</c>(253) 풀이.</summary>
public sealed record FcStatusText(byte Severity, string Text, DateTimeOffset ReceivedAt)
{
    /// <summary>
    /// Syslog-style severity: 0 EMERGENCY, 1 ALERT, 2 CRITICAL, 3 ERROR,
    /// 4 WARNING, 5 NOTICE, 6 INFORMATIONAL, 7 DEBUG.
    /// </summary>
    public string SeverityName => Severity switch
    {
        0 => "비상",
        1 => "경보",
        2 => "위험",
        3 => "오류",
        4 => "경고",
        5 => "알림",
        6 => "정보",
        7 => "디버그",
        _ => $"심각도 {Severity}",
    };

    /// <summary>True at WARNING and worse — the warning/alert surfaces.</summary>
    public bool IsWarningOrWorse => Severity <= 4;
}

/// <summary>
/// One appended entry in the FC status-text log —
/// <see cref="FcStatusText"/> with repeat-run state.
/// </summary>
/// <remarks>
/// A repeated identical text stamps a fresh <see cref="Timestamp"/> on the
/// newest entry and bumps <see cref="RepeatCount"/> instead of adding another
/// identical row. Capped by <see cref="FcStatusTextMerger.DefaultMaxCapacity"/>.
/// </remarks>
public sealed record FcStatusTextLogItem(
    byte Severity, string Text, DateTimeOffset Timestamp, int RepeatCount)
{
    /// <summary>
    /// Same mapping as FcStatusText.SeverityName; keep the two in step.
    /// </summary>
    public string SeverityName => Severity switch
    {
        0 => "비상",
        1 => "경보",
        2 => "위험",
        3 => "오류",
        4 => "경고",
        5 => "알림",
        6 => "정보",
        7 => "디버그",
        _ => $"심각도 {Severity}",
    };

    /// <summary>True at WARNING and worse — shown with warning coloring.</summary>
    public bool IsWarningOrWorse => Severity <= 4;

    /// <summary>Text with a <c>×N</c> suffix when it was repeated.</summary>
    public string DisplayText => RepeatCount <= 1 ? Text : $"{Text} (×{RepeatCount})";
}

/// <summary>
/// List rule for the FC status-text log.
/// </summary>
public static class FcStatusTextMerger
{
    public const int DefaultMaxCapacity = 200;

    /// <summary>
    /// The new text folds into <paramref name="last"/>'s repeat run iff it is
    /// the same string (ordinal comparison); otherwise a new entry is produced.
    /// </summary>
    public static bool TryMergeWithLast(
        FcStatusTextLogItem? last, FcStatusText incoming, out FcStatusTextLogItem merged)
    {
        if (last is not null
            && string.Equals(last.Text, incoming.Text, StringComparison.Ordinal))
        {
            // Only the text is compared, so the merged entry keeps the earlier Severity even when
            // the incoming one differs.
            merged = last with
            {
                RepeatCount = last.RepeatCount + 1,
                Timestamp = incoming.ReceivedAt,
            };
            return true;
        }

        merged = new FcStatusTextLogItem(
            incoming.Severity, incoming.Text, incoming.ReceivedAt, 1);
        return false;
    }

    /// <summary>Folds <paramref name="incoming"/>, appending within the cap.</summary>
    public static void AppendOrMerge(
        IList<FcStatusTextLogItem> items, FcStatusText incoming, int maxCapacity = DefaultMaxCapacity)
    {
        // Only the newest entry can absorb a repeat, so a text that matches an older row but not
        // the last one starts a new row.
        if (items.Count > 0 && TryMergeWithLast(items[^1], incoming, out var merged))
        {
            items[^1] = merged;
            return;
        }
        // Evicts the oldest rows until one slot is free: at cap 200 with 200 rows, one is dropped
        // and the new one makes 200 again. The Count > 0 guard ends the loop on an empty list, so
        // a cap of zero or less still leaves one row.
        while (items.Count >= maxCapacity && items.Count > 0)
            items.RemoveAt(0);
        items.Add(new FcStatusTextLogItem(incoming.Severity, incoming.Text, incoming.ReceivedAt, 1));
    }
}
