using Fenbetix.Core.Settings;

namespace Fenbetix.Core.Layout;

/// <summary>
/// 메인 창 셸 배치의 계산 — 열 순서, 메뉴 레일·상황 열 폭, HUD 높이, 도킹 영역. 모든 값은 DIP다.
/// 화면(MainView)은 테마 값을 넘기고 결과만 그린다.
/// </summary>
public static class ShellLayout
{
    /// <summary>
    /// The nav rail is always at an outer edge. When both are on the same side, the side column
    /// sits inside it. These arrays are shared by every caller.
    /// </summary>
    static readonly ShellSlot[] NavLeftSideLeft = [ShellSlot.Nav, ShellSlot.NavSplitter, ShellSlot.Side, ShellSlot.SideSplitter, ShellSlot.Content];
    static readonly ShellSlot[] NavLeftSideRight = [ShellSlot.Nav, ShellSlot.NavSplitter, ShellSlot.Content, ShellSlot.SideSplitter, ShellSlot.Side];
    static readonly ShellSlot[] NavRightSideLeft = [ShellSlot.Side, ShellSlot.SideSplitter, ShellSlot.Content, ShellSlot.NavSplitter, ShellSlot.Nav];
    static readonly ShellSlot[] NavRightSideRight = [ShellSlot.Content, ShellSlot.SideSplitter, ShellSlot.Side, ShellSlot.NavSplitter, ShellSlot.Nav];

    /// <summary>저장된(손으로 고쳤을 수도 있는) 배치를 쓸 수 있는 값으로 다듬는다 — 유한한 양수가 아닌 폭·높이는 기본값(null)으로.</summary>
    public static ShellLayoutSettings Sanitize(ShellLayoutSettings? layout)
    {
        // A missing layout gives the default layout.
        if (layout is null) return ShellLayoutSettings.Default;
        return layout with
        {
            NavWidth = Extent(layout.NavWidth),
            SidePanelWidth = Extent(layout.SidePanelWidth),
            HudHeight = Extent(layout.HudHeight),
        };
    }

    /// <summary>기본 배치와 같은지 — 같으면 설정 파일에 적지 않는다.</summary>
    public static bool IsDefault(ShellLayoutSettings layout) => layout == ShellLayoutSettings.Default;

    /// <summary>왼쪽부터의 열 순서. 메뉴 레일이 창 가장자리, 상황 열은 그 안쪽이나 반대쪽 가장자리에 온다.</summary>
    public static IReadOnlyList<ShellSlot> ColumnOrder(bool navOnRight, bool sidePanelOnRight) =>
        (navOnRight, sidePanelOnRight) switch
        {
            (false, false) => NavLeftSideLeft,
            (false, true) => NavLeftSideRight,
            (true, false) => NavRightSideLeft,
            (true, true) => NavRightSideRight,
        };

    /// <summary>좁은 밴드에서 본문 위에 놓는 상황 열 행의 높이 — 창 높이의 30%, HUD 최소 높이 이상, 창 절반 이하.</summary>
    public static double CompactBandHeight(double totalHeight, double minHudHeight) =>
        totalHeight > 0 ? Math.Clamp(totalHeight * 0.3, minHudHeight, Math.Max(minHudHeight, totalHeight / 2)) : minHudHeight;

    /// <summary>
    /// 요청된 메뉴 레일 폭을 다듬는다 — 라벨 최소 폭보다 좁게 끌면 아이콘 레일과 라벨 최소 폭 가운데 가까운 쪽으로.
    /// </summary>
    public static (double Width, bool RailIcons) NavWidth(double requested, double iconsWidth, double labelsMinWidth, double maxWidth)
    {
        // For example, with icons 48 and labels 160 the midpoint is 104. A request of 100 snaps to
        // the 48 icon rail, and 120 snaps to 160 with labels.
        if (requested < labelsMinWidth)
        {
            return requested < (iconsWidth + labelsMinWidth) / 2 ? (iconsWidth, true) : (labelsMinWidth, false);
        }

        // A maxWidth below the label minimum still gives the label minimum.
        return (Math.Min(requested, Math.Max(labelsMinWidth, maxWidth)), false);
    }

    /// <summary>좁은 창에서 정해 둔 폭이 없을 때의 상황 열 폭 — 남는 폭의 35%, 본문 최소 폭을 남긴다.</summary>
    public static double CompactSideWidth(double totalWidth, double navSpace, double minSideWidth, double minContentWidth)
    {
        var available = totalWidth - navSpace;
        // This is also taken when the nav takes the whole width or a width is NaN.
        if (!(available > 0)) return minSideWidth;
        // Math.Clamp throws when min > max, so the upper bound is kept at or above minSideWidth.
        // For example, 1000 available gives 350, clamped to [240, 400] when the content minimum is
        // 600.
        return Math.Clamp(available * 0.35, minSideWidth, Math.Max(minSideWidth, available - minContentWidth));
    }

    /// <summary>요청된 상황 열 폭을 최소 폭과 본문 최소 폭이 남는 한계 안으로 다듬는다. 창 폭을 모르면 최소 폭만 지킨다.</summary>
    public static double SideWidth(double requested, double minSideWidth, double totalWidth, double navSpace, double minContentWidth)
    {
        // An unknown window width (zero or NaN) only enforces the side minimum.
        if (!(totalWidth > 0)) return Math.Max(requested, minSideWidth);
        return Math.Clamp(requested, minSideWidth, Math.Max(minSideWidth, totalWidth - navSpace - minContentWidth));
    }

    /// <summary>좁은 밴드에서 HUD 옆에 메시지를 둘 수 있는지와 HUD 폭 — 둘 다 최소 폭이 들어가야 나란히 둔다.</summary>
    public static (double TelemetryWidth, bool Beside) FitBeside(double width, double height, double minTelemetryWidth)
    {
        // For example, width 600 with a 250 minimum places them side by side with the HUD at 300.
        // Width 480 stacks them instead.
        if (!(width >= minTelemetryWidth * 2) || !(height > 0)) return (width, false);
        return (Math.Max(minTelemetryWidth, width / 2), true);
    }

    /// <summary>
    /// 좁은 창에서 HUD와 메시지를 위아래로 쌓을 때 HUD 행의 높이와 메시지를 보일지 — 메시지에 최소 높이
    /// (또는 40%)를 남기고, 둘이 다 들어가지 않으면 HUD만 보인다.
    /// </summary>
    public static (double HudHeight, bool MessagesVisible) FitStacked(double width, double height, double minMessagesHeight)
    {
        // For example, height 300 with a 100 message minimum gives a HUD of 300 - max(100, 120) =
        // 180.
        if (!(height >= minMessagesHeight * 2) || !(width > 0)) return (Math.Max(0, height), false);
        return (height - Math.Max(minMessagesHeight, height * 0.4), true);
    }

    /// <summary>요청된 HUD 높이를 HUD 최소 높이와 메시지 최소 높이가 남는 한계 안으로 다듬는다.</summary>
    public static double HudHeight(double requested, double minHudHeight, double totalHeight, double minMessagesHeight)
    {
        // An unknown total height only enforces the HUD minimum. The upper bound is raised to the
        // minimum so Math.Clamp cannot throw.
        if (!(totalHeight > 0)) return Math.Max(requested, minHudHeight);
        return Math.Clamp(requested, minHudHeight, Math.Max(minHudHeight, totalHeight - minMessagesHeight));
    }

    /// <summary>나눔 막대를 오른쪽으로 끌 때 폭이 늘면 +1 — 오른쪽에 붙은 패널은 줄어드니 -1.</summary>
    public static double WidthSign(bool onRight) => onRight ? -1 : 1;

    /// <summary>나눔 막대를 아래로 끌 때 HUD가 커지면 +1 — 메시지가 위에 있으면 HUD가 아래라 -1.</summary>
    public static double HudHeightSign(bool messagesAbove) => messagesAbove ? -1 : 1;

    /// <summary>메뉴 레일을 놓을 도킹 영역 — 한쪽 가장자리, 레일 폭 또는 창의 20% 가운데 큰 쪽(창 절반까지).</summary>
    public static (double X, double Width) NavZone(bool right, double navWidth, double totalWidth)
    {
        // For example, total 1000 with nav 160 gives max(160, 200) = 200, capped at 500. On the
        // right edge X is 800.
        var width = Math.Max(0, Math.Min(totalWidth / 2, Math.Max(navWidth, totalWidth * 0.2)));
        return (right ? totalWidth - width : 0, width);
    }

    /// <summary>상황 열을 놓을 도킹 영역 — 메뉴 레일이 같은 쪽에 있으면 그 안쪽에 놓인다.</summary>
    public static (double X, double Width) SideZone(bool right, bool navOnRight, double navSpace, double sideWidth, double totalWidth)
    {
        // The side zone is pushed inward only when it shares a side with the nav rail.
        var offset = right == navOnRight ? navSpace : 0;
        // When the offset reaches half the window, the width becomes 0 rather than negative.
        var width = Math.Max(0, Math.Min(Math.Max(sideWidth, totalWidth * 0.2), totalWidth / 2 - offset));
        return (right ? totalWidth - offset - width : offset, width);
    }

    /// <summary>끌어 놓은 자리가 오른쪽 절반인지.</summary>
    public static bool DropOnRight(double x, double width) => x > width / 2;

    /// <summary>끌어 놓은 자리가 상황 열의 위쪽 절반인지.</summary>
    public static bool DropMessagesAbove(double y, double top, double height) => y < top + height / 2;

    /// <summary>
    /// NaN, infinities, zero and negatives all become null, meaning the default.
    /// </summary>
    private static double? Extent(double? value) => value is { } v && double.IsFinite(v) && v > 0 ? v : null;
}
