using Avalonia.Controls;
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
        Assert.Equal(Enum.GetValues<MainTab>().Length, tabs.Items.Count);
        Assert.Equal(0, tabs.SelectedIndex);
        Assert.True(((TabItem)tabs.Items[0]!).IsSelected);
        var overview = window.GetVisualDescendants().OfType<Fenbetix.Views.Tabs.OverviewTab>().Single();
        Assert.True(overview.IsEffectivelyVisible);
        Assert.True(overview.Bounds.Width > 0 && overview.Bounds.Height > 0, overview.Bounds.ToString());
        window.Close();
    }
}
