/*
 * Opens MainWindow headlessly and checks the shell. It expects one tab per MainTab, with Overview
 * selected and laid out. It then narrows the window to check the navigation rail's responsive
 * modes, from the labelled rail to the icon rail to a horizontal compact strip.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Fenbetix.ViewModels;
using Fenbetix.Views;

namespace Fenbetix.Tests.Overview;

public class MainWindowTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensWithOneTabPerMainTabAndOverviewShowing()
    {
        await using var vm = TestApp.NewViewModel(new MemoryLinkFactory());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Assert.True(window.TryFindResource("FontSizeBody", out _)); // 앱 리소스(밀도 스타일)가 실렸다

        var tabs = window.GetLogicalDescendants().OfType<TabControl>().Single(t => t.Name == "MainTabs");
        // The tab count follows the MainTab enum, so each enum member needs a matching tab.
        Assert.Equal(Enum.GetValues<MainTab>().Length, tabs.Items.Count);
        Assert.Equal(0, tabs.SelectedIndex);
        Assert.True(((TabItem)tabs.Items[0]!).IsSelected);
        var overview = window.GetVisualDescendants().OfType<Fenbetix.Views.Tabs.OverviewTab>().Single();
        Assert.True(overview.IsEffectivelyVisible);
        // The bounds are passed as the assert message, so a failure shows the size that was laid
        // out.
        Assert.True(overview.Bounds.Width > 0 && overview.Bounds.Height > 0, overview.Bounds.ToString());

        // 라벨 레일 폭(WidthNavRailLabels)보다 좁으면 아이콘 레일: 라벨은 숨고 아이콘만 보인다.
        var map = (TabItem)tabs.Items[(int)MainTab.Navigation]!;
        // At 1000 px the railIcons class is set, the label presenter is hidden and the icon has
        // path data and a width.
        window.Width = 1000;
        Relayout(window);
        Assert.Contains("railIcons", tabs.Classes);
        var label = map.GetVisualDescendants().OfType<ContentPresenter>().Single(p => p.Name == "PART_ContentPresenter");
        Assert.False(label.IsVisible);
        var icon = map.GetVisualDescendants().OfType<PathIcon>().Single(i => i.Name == "PART_Icon");
        Assert.True(icon.IsEffectivelyVisible && icon.Data is not null && icon.Bounds.Width > 0);

        // 아이콘 레일·상황 열·본문이 나란히 들어가지 않으면 탭이 본문 위의 가로 띠가 된다(compact).
        window.Width = 560;
        // At 560 px railIcons is removed, the tab items sit in a horizontal StackPanel and the
        // labels are visible again.
        Relayout(window);
        Assert.DoesNotContain("railIcons", tabs.Classes);
        Assert.Equal(Orientation.Horizontal, Assert.IsType<StackPanel>(tabs.ItemsPanelRoot).Orientation);
        Assert.True(label.IsVisible);
        window.Close();
    }

    /// <summary>창 크기를 바꾼 뒤 크기 소식(SizeChanged)이 셸 배치에 닿게 한다.</summary>
    private static void Relayout(Window window)
    {
        // The first pass applies the new width. Running dispatcher jobs lets the queued
        // SizeChanged handling update the shell classes, and the second pass lays out the result.
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }
}
