namespace Fenbetix.Core;

using System.Globalization;

/// <summary>한 줄의 GCS 알림. 반복은 누적이지 새 줄이 아니다.</summary>
public sealed record GcsNotice(string Text, DateTimeOffset Timestamp, int RepeatCount)
{
    /// <summary>현지 시각의 HH:mm:ss 형식.</summary>
    public string TimeText =>
        Timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>"내용 (×횟수)" — 한 번뿐이면 내용만.</summary>
    public string DisplayText => RepeatCount > 1 ? $"{Text} (×{RepeatCount})" : Text;
}

/// <summary>
/// 경고·알림 로그 — 최대 50줄, 직전 항목과 같은 메시지는 한 줄로 합친다.
/// </summary>
public static class GcsNoticeLog
{
    /// <summary>기본 상한 — 넘치면 말단이 밀려 나간다.</summary>
    public const int DefaultMaxCapacity = 50;

    /// <summary>
    /// 새 메시지를 items 맨 앞에 넣는다. 직전(맨 앞) 항목과 같으면 그 행의
    /// 횟수를 올리고 시각을 갱신.
    /// 반환값 = 합쳐졌는지.
    /// </summary>
    public static bool AddOrMerge(
        IList<GcsNotice> items, string text, DateTimeOffset at, int maxCapacity = DefaultMaxCapacity)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Empty text or a capacity of zero or less stores nothing and reports no merge.
        if (string.IsNullOrEmpty(text) || maxCapacity <= 0)
        {
            return false;
        }

        // Only the newest row is compared, so A, B, A gives three rows. The comparison is ordinal,
        // so messages that differ only in case stay separate.
        if (items.Count > 0 && string.Equals(items[0].Text, text, StringComparison.Ordinal))
        {
            // The record is replaced through the indexer rather than changed in place.
            items[0] = items[0] with { RepeatCount = items[0].RepeatCount + 1, Timestamp = at };
            return true;
        }

        // A loop rather than an if, so a list already over capacity is trimmed to capacity - 1
        // before the insert. A merge never trims.
        while (items.Count >= maxCapacity)
        {
            items.RemoveAt(items.Count - 1);
        }

        items.Insert(0, new GcsNotice(text, at, 1));
        return false;
    }
}
