/*
 * Keeps the log and console scroll viewers pinned to their bottom whenever their content grows.
 */
using Avalonia.Controls;

namespace Fenbetix.Views.Tabs;

public partial class SitlTab : UserControl
{
    public SitlTab()
    {
        InitializeComponent();

        // 기록·콘솔에 줄이 늘면 맨 아래(새 줄)를 보인다.
        foreach (var scroller in new[] { LogScroller, ConsoleScroller })
        {
            scroller.ScrollChanged += (_, e) =>
            {
                // Scrolling by hand changes only the offset, not the extent, so the user isn't
                // pulled back down.
                if (e.ExtentDelta.Y != 0)
                {
                    scroller.ScrollToEnd();
                }
            };
        }
    }
}
