using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;
using Mapsui.UI.Avalonia;

namespace Fenbetix.Tests.Navigation;

public class NavigationTests
{
    private sealed class NoSerialLinkFactory : ILinkFactory
    {
        public bool Supports(LinkKind kind) => kind != LinkKind.Serial;

        public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
            ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([]);

        public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
            throw new LinkOpenException("테스트 팩토리는 링크를 열지 않습니다.");
    }

    private static MainViewModel NewViewModel() => new(
        new NoSerialLinkFactory(),
        ParameterMetadataTable.LoadEmbedded(),
        null,
        new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")));

    [AvaloniaFact]
    public async Task GpsFixGivesPositionAndLocalPositionGivesDistanceAndBearing()
    {
        // 루프백 TCP로 FC 역할을 한다: 지상국이 붙으면 GPS_RAW_INT와 LOCAL_POSITION_NED를 보낸다.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using MainViewModel vm = NewViewModel();
        vm.Mode = ConnectionMode.Tcp;
        vm.TcpHost = "127.0.0.1";
        vm.TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        vm.TelemetryRefreshInterval = TimeSpan.Zero;
        NavigationViewModel nav = vm.Navigation;
        nav.IsTabVisible = true;
        Task connect = vm.ConnectCommand.ExecuteAsync(null);
        using TcpClient fc = await listener.AcceptTcpClientAsync();
        await connect;
        listener.Stop();
        Assert.False(nav.HasPosition);
        Assert.NotEmpty(nav.NoticeText);

        var gps = new byte[30];
        BinaryPrimitives.WriteInt32LittleEndian(gps.AsSpan(MavlinkPayloads.GpsRawInt.Latitude), 375665000);
        BinaryPrimitives.WriteInt32LittleEndian(gps.AsSpan(MavlinkPayloads.GpsRawInt.Longitude), 1269780000);
        gps[MavlinkPayloads.GpsRawInt.FixType] = 3;
        gps[MavlinkPayloads.GpsRawInt.SatellitesVisible] = 12;
        var local = new byte[MavlinkPayloads.LocalPositionNed.Length];
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.X), 3);
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.Y), 4);
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.Z), -2);
        var writer = new MavlinkFrameWriter(1, 1);
        await fc.GetStream().WriteAsync(writer.Build(MavlinkMessageIds.GpsRawInt, gps));
        await fc.GetStream().WriteAsync(writer.Build(MavlinkMessageIds.LocalPositionNed, local));

        for (int i = 0; i < 250 && !(nav.HasPosition && nav.HasLocalPosition); i++)
            await Task.Delay(20);

        Assert.True(nav.HasPosition);
        Assert.Equal(string.Empty, nav.NoticeText);
        Assert.Equal("3D fix", nav.FixText);
        Assert.Equal("12", nav.SatellitesText);
        Assert.Equal("37.5665000", nav.LatitudeText);
        Assert.Equal("126.9780000", nav.LongitudeText);
        Assert.Equal("2.0 m", nav.LocalUpText);
        Assert.Equal("5.0 m", nav.LocalDistanceText);
        Assert.Equal("53°", nav.LocalBearingText);
    }

    [AvaloniaFact]
    public async Task NavigationTabOpensWithMapControlInMapHost()
    {
        await using MainViewModel vm = NewViewModel();
        vm.SelectedTabIndex = (int)MainTab.Navigation;
        var window = new Window { Width = 1200, Height = 800, Content = new MainView { DataContext = vm } };
        window.Show();

        NavigationTab tab = window.GetVisualDescendants().OfType<NavigationTab>().Single();
        Assert.IsType<MapControl>(tab.FindControl<Border>("MapHost")!.Child);
        window.Close();
    }
}
