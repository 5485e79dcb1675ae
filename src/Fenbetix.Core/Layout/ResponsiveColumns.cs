namespace Fenbetix.Core.Layout;

/// <summary>카드 목록의 열 수 — 폭에 최소 폭의 카드가 몇 개 들어가는가.</summary>
public static class ResponsiveColumns
{
    /// <summary>
    /// <paramref name="width"/>에 <paramref name="minItemWidth"/> 카드가 간격을 두고 들어가는 수. 1 이상,
    /// <paramref name="maxColumns"/>와 항목 수 이하. 폭이 무한이면 최대 열 수(항목 수 이하).
    /// </summary>
    public static int For(double width, double minItemWidth, int maxColumns, double spacing, int count)
    {
        // At least 1 even when count is 0.
        var max = Math.Max(1, Math.Min(maxColumns, Math.Max(1, count)));
        if (double.IsInfinity(width)) return max;
        // Zero, negative or NaN widths give 1 column.
        if (!(width > 0) || !(minItemWidth > 0)) return 1;
        // n cards need n - 1 gaps, so one spacing is added to the width. For example, (700 + 20) /
        // (200 + 20) = 3.27, which gives 3 columns.
        var fit = (int)Math.Floor((width + Math.Max(0, spacing)) / (minItemWidth + Math.Max(0, spacing)));
        return Math.Clamp(fit, 1, max);
    }
}
