using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Calibration;

public class CalibrationTabTests
{
    private sealed class NoLinkFactory : ILinkFactory
    {
        public bool Supports(LinkKind kind) => false;

        public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
            ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([]);

        public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
            throw new LinkOpenException("테스트 팩토리는 링크를 열지 않습니다.");
    }

    [AvaloniaFact]
    public async Task TabOpensWithRadioCompassAndImuSections()
    {
        await using MainViewModel vm = new(new NoLinkFactory(), ParameterMetadataTable.LoadEmbedded(), null,
            new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")));
        var window = new Window { Content = new RadioCalibrationTab { DataContext = vm.RadioCalibration } };
        window.Show();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("라디오 보정", texts);
        Assert.Contains("나침반 보정", texts);
        Assert.Contains("IMU 보정 (자이로·가속도·수평)", texts);
        Assert.Contains(window.GetLogicalDescendants().OfType<ItemsControl>(), list => list.ItemCount == 16);
    }
}
