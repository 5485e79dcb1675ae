/*
 * Shows the radio calibration tab in a headless window bound to vm.RadioCalibration, with no
 * connection made. It checks by text that the radio, compass and IMU section headings render, and
 * that one ItemsControl holds 16 items.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Fenbetix.ViewModels;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Calibration;

public class CalibrationTabTests
{
    [AvaloniaFact]
    public async Task TabOpensWithRadioCompassAndImuSections()
    {
        await using MainViewModel vm = TestApp.NewViewModel(new MemoryLinkFactory());
        var window = new Window { Content = new RadioCalibrationTab { DataContext = vm.RadioCalibration } };
        window.Show();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("라디오 보정", texts);
        Assert.Contains("나침반 보정", texts);
        Assert.Contains("IMU 보정 (자이로·가속도·수평)", texts);
        Assert.Contains(window.GetLogicalDescendants().OfType<ItemsControl>(), list => list.ItemCount == 16);
    }
}
