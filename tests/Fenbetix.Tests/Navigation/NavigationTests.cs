/*
 * Covers the navigation view model and tab. After a heartbeat, GPS_RAW_INT and LOCAL_POSITION_NED
 * frames from the fake FC must become fix, satellite, coordinate, height, distance and bearing
 * texts. A later reconnect must clear the old coordinates. A second test opens the Navigation tab
 * in a headless window and checks that the map host holds a map control.
 */
using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Fenbetix.Core.Mavlink;
using Fenbetix.Tests.Connection;
using Fenbetix.ViewModels;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;
using Mapsui.UI.Avalonia;
using static Fenbetix.Tests.Connection.FcPortFactory;
using static Fenbetix.Tests.TestApp;

namespace Fenbetix.Tests.Navigation;

public class NavigationTests
{
    [AvaloniaFact]
    public async Task GpsFixGivesPositionAndLocalPositionGivesDistanceAndBearing()
    {
        var factory = new FcPortFactory { MavlinkOnly = true }; // USB 콘솔 전환이 링크를 다시 열지 않게
        await using MainViewModel vm = factory.NewViewModel();
        await Until(() => vm.DiscoveredPorts.Count == 1);
        vm.SerialPort = Port;
        vm.TelemetryRefreshInterval = TimeSpan.Zero;
        NavigationViewModel nav = vm.Navigation;
        nav.IsTabVisible = true;
        await vm.ConnectCommand.ExecuteAsync(null);
        factory.Fc!.Heartbeat();
        await Until(() => vm.IsVehicleAlive);
        // Before any position arrives there is no position and a notice is shown.
        Assert.False(nav.HasPosition);
        Assert.NotEmpty(nav.NoticeText);

        // Latitude and longitude are degrees × 1e7, so 375665000 shows as 37.5665000 and
        // 1269780000 as 126.9780000.
        var gps = new byte[30];
        BinaryPrimitives.WriteInt32LittleEndian(gps.AsSpan(MavlinkPayloads.GpsRawInt.Latitude), 375665000);
        BinaryPrimitives.WriteInt32LittleEndian(gps.AsSpan(MavlinkPayloads.GpsRawInt.Longitude), 1269780000);
        // Fix type 3 is shown as 3D fix, with 12 satellites.
        gps[MavlinkPayloads.GpsRawInt.FixType] = 3;
        gps[MavlinkPayloads.GpsRawInt.SatellitesVisible] = 12;
        // NED offsets: x north 3 m, y east 4 m, z down -2 m.
        var local = new byte[MavlinkPayloads.LocalPositionNed.Length];
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.X), 3);
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.Y), 4);
        BinaryPrimitives.WriteSingleLittleEndian(local.AsSpan(MavlinkPayloads.LocalPositionNed.Z), -2);
        factory.Fc.Send(MavlinkMessageIds.GpsRawInt, gps);
        factory.Fc.Send(MavlinkMessageIds.LocalPositionNed, local);

        await Until(() => nav.HasPosition && nav.HasLocalPosition && nav.LocalUpText != "—"); // 한 메시지의 값이 두 묶음에 나뉘어 올 수 있다
        Assert.Equal(string.Empty, nav.NoticeText);
        Assert.Equal("3D fix", nav.FixText);
        Assert.Equal("12", nav.SatellitesText);
        Assert.Equal("37.5665000", nav.LatitudeText);
        Assert.Equal("126.9780000", nav.LongitudeText);
        // Up is -z = 2.0 m. Distance is √(3² + 4²) = 5.0 m. Bearing is atan2(4, 3) ≈ 53.1°, shown
        // as 53°.
        Assert.Equal("2.0 m", nav.LocalUpText);
        Assert.Equal("5.0 m", nav.LocalDistanceText);
        Assert.Equal("53°", nav.LocalBearingText);

        // 새 연결에서 위치가 오기 전에는 앞 세션의 위도·경도를 보이지 않는다.
        await vm.DisconnectCommand.ExecuteAsync(null);
        // The reconnect opens a new FcEnd, so factory.Fc is read again for the heartbeat.
        await vm.ConnectCommand.ExecuteAsync(null);
        factory.Fc!.Heartbeat();
        await Until(() => vm.IsVehicleAlive);
        Assert.Equal("—", nav.LatitudeText);
        Assert.Equal("—", nav.LongitudeText);
    }

    [AvaloniaFact]
    public async Task NavigationTabOpensWithMapControlInMapHost()
    {
        await using MainViewModel vm = new FcPortFactory().NewViewModel();
        vm.SelectedTabIndex = (int)MainTab.Navigation;
        // The window is shown so the tab's template and its map host are actually built.
        var window = new Window { Width = 1200, Height = 800, Content = new MainView { DataContext = vm } };
        window.Show();

        NavigationTab tab = window.GetVisualDescendants().OfType<NavigationTab>().Single();
        // MapHost must hold a Mapsui MapControl as its child.
        Assert.IsType<MapControl>(tab.FindControl<Border>("MapHost")!.Child);
        window.Close();
    }
}
