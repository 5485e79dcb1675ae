using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling.Layers;
using Mapsui.Widgets;
using Mapsui.Widgets.ScaleBar;
using Mapsui.UI.Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using NetTopologySuite.Geometries;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia;
using Fenbetix.Core.Navigation;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Navigation;

/// <summary>
/// MVVM 의 경계에 지도 그리기·팬·줌을 두고, <see cref="NavigationViewModel"/> 의 위치·타일
/// 상태만 구독한다.
///
/// 구독 규칙(지도 계층을 분리한다):
///  - 기체 마커는 별도 <see cref="WritableLayer"/> 한 개뿐이다. Position 이 바뀌면 그
///    기체 피처의 X/Y 와 Rotation 만 갱신된다. 피처·스타일를 매번 새로 만들지 않는다.
///  - 비행 자국 폴리라인도 별도 WritableLayer이다. 샘플이 추가되면 폴리라인 지오메트리만 교체된다.
///  - FollowVehicle 처리는 마커를 갱신한 뒤 시점만 바꾼다. 팬은 마커 전체를 다시 만드는
///    것이 아니라 현재 뷰포트를 기체에 맞춘다.
///  - 타일 레이어는 실제로 바뀐 공급자일 때만 교체된다.
///
/// 사용자 조작으로 수동 이동한 뒤 다시 기체에 맞추면 현재 확대 레벨은 유지한다. 위치도 저장된
/// 뷰도 없을 때만 국토 오버뷰(7단계)에서 시작한다.
///
/// Mapsui 타입을 ViewModel 계층으로 넘기지 않는다.
/// </summary>
public sealed class VehicleMapPresenter : System.IDisposable
{
    // 새 마커를 뷰 중앙에 맞출 때의 하한. 현재 확대가 이보다 멀면 17 레벨로 끌어온다.
    // 더 가깝거나 같으면 확대 레벨은 그대로두고 중앙만 옮긴다.
    private const double MinimumFollowLevel = 15;

    // 마커를 누르고 이 픽셀 이상 움직이면 드래그 팬으로 보고 FollowVehicle 을 끈다.
    // 우발적 1~2px 떨림으로 추적이 풀리지 않도록 하는 임계.
    private const double DragDisablesFollow = 8;

    private readonly NavigationViewModel _vm;
    private readonly Map _map;
    private readonly MapControl _control;
    private readonly WritableLayer _trailLayer;
    private readonly WritableLayer _vehicleLayer;
    private readonly PointFeature _vehicleFeature;
    // 라이브/정지 마커 스타일. 새 피처마다 만들지 않고 두 인스턴스를 재사용해, 상태가 바뀔 때는
    // 마커 피처의 Styles 만 교체한다.
    private readonly SymbolStyle _liveStyle;
    private readonly SymbolStyle _staleStyle;
    private readonly VectorStyle _trailStyle;
    private readonly string _cacheRoot;
    private readonly ScaleBarWidget _scaleBar;
    private readonly ContextMenu _menu;
    private readonly MenuItem _menuPointHeader;
    private readonly MenuItem _menuCopyPoint;
    private readonly MenuItem _menuCopyVehicle;
    private readonly MenuItem _menuClearTrail;
    private TileLayer _tileLayer;
    private GeometryFeature? _trailFeature;

    private bool _vehicleShown;
    private bool _vehicleShownStale;
    private bool _initialViewApplied;
    private (double Latitude, double Longitude)? _lastCentered;

    private bool _pressed;
    private Avalonia.Point _pressPoint;

    private bool _disposed;
    private string? _menuPointText;

    public VehicleMapPresenter(NavigationViewModel vm, string cacheRoot)
    {
        _map = new Map();
        _control = new MapControl();
        // Layer style is null so that only each feature's own Styles are drawn and the layer adds
        // no default symbol of its own.
        _trailLayer = new WritableLayer { Name = "Trail", Style = null };
        _vehicleLayer = new WritableLayer { Name = "Vehicle", Style = null };
        // Reused for every position update and only added to the layer once a position exists.
        // Until then its (0,0) point is never drawn.
        _vehicleFeature = new PointFeature(new MPoint(0, 0));
        _vm = vm;
        _cacheRoot = cacheRoot;
        _liveStyle = CreateMarkerStyle(Color.FromArgb(255, 0, 229, 255), 1f);
        _staleStyle = CreateMarkerStyle(Color.FromArgb(255, 160, 160, 170), 0.45f);
        _trailStyle = new VectorStyle
        {
            Line = new Pen(Color.FromArgb(200, 0, 229, 255), 3),
        };

        // Snaps zooming to whole levels, up to the deepest level that any provider offers.
        _map.Navigator.OverrideResolutions = BuildResolutions(
            MapTileProviders.All.Max(p => p.MaxZoom));
        _tileLayer = MapTileLayerFactory.Create(vm.SelectedProvider, cacheRoot);
        // All three layers go into group 0 in this order, so the trail draws above the tiles and
        // the vehicle marker above the trail.
        _map.Layers.Add(_tileLayer, 0);
        _map.Layers.Add(_trailLayer, 0);
        _map.Layers.Add(_vehicleLayer, 0);
        _map.Widgets.Clear();
        _scaleBar = CreateScaleBar(_map);
        _map.Widgets.Enqueue(_scaleBar);
        _control.Map = _map;

        _menuPointHeader = new MenuItem { IsEnabled = false };
        _menuCopyPoint = new MenuItem { Header = "이 위치 좌표 복사" };
        _menuCopyVehicle = new MenuItem { Header = "기체 좌표 복사" };
        _menuClearTrail = new MenuItem { Header = "비행 자국 지우기" };
        _menuCopyPoint.Click += OnCopyPointClick;
        _menuCopyVehicle.Click += OnCopyVehicleClick;
        _menuClearTrail.Click += OnClearTrailClick;
        _menu = new ContextMenu
        {
            Items =
            {
                _menuPointHeader,
                new Separator(),
                _menuCopyPoint,
                _menuCopyVehicle,
                new Separator(),
                _menuClearTrail,
            },
        };
        AutomationProperties.SetName(_menu, "지도 메뉴");

        // 레이아웃 확정 뒤에만 초기 뷰 이동
        _control.SizeChanged += OnSizeChanged;
        // Tunnel routing with handledEventsToo lets the presenter see pointer events before
        // MapControl, and also when MapControl has already handled them for panning.
        _control.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _control.AddHandler(InputElement.PointerMovedEvent, OnPointerMoved,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _control.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _control.AddHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _control.AddHandler(InputElement.HoldingEvent, OnHolding,
            RoutingStrategies.Bubble, handledEventsToo: true);
        _control.AttachedToVisualTree += OnControlAttached;

        _vm.MarkerChanged += OnMarkerChanged;
        _vm.FollowResumed += CenterOnVehicle;
        _vm.TrailChanged += OnTrailChanged;
        _vm.ProviderChanged += OnProviderChanged;
    }

    public MapControl Control => _control;

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Runs once, on the first size change where both dimensions are positive. Before that the
        // viewport has no size to center or zoom against.
        if (_initialViewApplied
            || _control.Bounds.Width <= 0
            || _control.Bounds.Height <= 0)
        {
            return;
        }

        _initialViewApplied = true;
        ApplyScaleBarResources();
        ApplyInitialView();
        // Marker and trail updates that arrive before this point are dropped by their handlers, so
        // the current state is drawn here once.
        RefreshTrail();
        RefreshMarker();
    }

    /// <summary>
    /// 기체 위치가 있으면 그쪽으로, 없으면 저장한 뷰를 그대로 복원한다. 저장 뷰도 없으면
    /// 국토 오버뷰로 시작한다. 위·경도가 (0,0)인 데이터로 초기 뷰포트를 잡지 않는다.
    /// </summary>
    private void ApplyInitialView()
    {
        double latitude, longitude, zoomLevel;
        // A live position takes priority over the saved view.
        if (_vm.HasPosition)
        {
            latitude = _vm.Latitude;
            longitude = _vm.Longitude;
            zoomLevel = 17;
        }
        else if (_vm.SavedView is { } saved)
        {
            // 저장된 확대 레벨은 스냅하지 않고 그대로 쓴다.
            latitude = saved.CenterLatitude;
            longitude = saved.CenterLongitude;
            zoomLevel = saved.ZoomLevel;
        }
        else
        {
            latitude = 36.5;
            longitude = 127.8;
            zoomLevel = 7;
        }

        _map.Navigator.CenterOnAndZoomTo(
            ToPoint(latitude, longitude),
            MapZoom.ResolutionForLevel(zoomLevel));
    }

    /// <summary>
    /// 기체를 뷰 중앙에 맞추고, 현재 확대가 <see cref="MinimumFollowLevel"/>
    /// 보다 멀면 17 레벨로 끌어온다.
    /// </summary>
    public void CenterOnVehicle()
    {
        if (!_vm.HasPosition || !_initialViewApplied)
        {
            return;
        }

        // Recorded before moving, so FollowDecision.ShouldRecenter compares later marker updates
        // against this position.
        _lastCentered = (_vm.Latitude, _vm.Longitude);
        CenterOnVehicleAtLeast(MinimumFollowLevel);
    }

    /// <summary>
    /// 현재 확대가 <paramref name="minimumLevel"/> 보다 멀면 기체 위치로 17 레벨까지 확대하고,
    /// 그렇지 않으면 확대 레벨은 그대로 두고 중앙만 옮긴다.
    /// </summary>
    private void CenterOnVehicleAtLeast(double minimumLevel)
    {
        var navigator = _map.Navigator;
        var currentLevel = MapZoom.LevelForResolution(navigator.Viewport.Resolution);
        var vehicle = ToPoint(_vm.Latitude, _vm.Longitude);

        // Higher levels are closer. For example, at level 12 with a minimum of 15 the view jumps
        // to 17, while at level 16 only the center moves.
        if (currentLevel < minimumLevel)
        {
            navigator.CenterOnAndZoomTo(vehicle, MapZoom.ResolutionForLevel(17));
            return;
        }

        navigator.CenterOn(vehicle);
    }

    public void ZoomIn() => _map.Navigator.ZoomIn();

    public void ZoomOut() => _map.Navigator.ZoomOut();

    // ── 데이터 구독 ─────────────────────────────────────────────

    private void OnMarkerChanged()
    {
        if (!_initialViewApplied)
        {
            return;
        }

        // Captured before RefreshMarker, because that call sets _vehicleShown on the first fix.
        // Without this, a first fix would look like an update to a marker that was already shown.
        var wasShown = _vehicleShown;
        RefreshMarker();

        if (!_vm.HasPosition)
        {
            // Clearing this makes the next fix after losing position count as a new one.
            _lastCentered = null;
        }

        if (FollowDecision.ShouldRecenter(
            _vm.FollowVehicle, _vm.HasPosition, _vm.Latitude, _vm.Longitude, _lastCentered))
        {
            _lastCentered = (_vm.Latitude, _vm.Longitude);
            if (wasShown)
            {
                // 이미 위치가 잡혀 있던 갱신은 지금의 확대·뷰를 그대로 유지한다.
                _map.Navigator.CenterOn(ToPoint(_vm.Latitude, _vm.Longitude));
            }
            else
            {
                // 처음 위치가 들어온 경우(마커가 없던 초기 뷰)에만 하한 확대 레벨을 적용해,
                // 멀리 축소된 뷰에서 마커가 알아보기 어려운 일을 막는다.
                CenterOnVehicleAtLeast(MinimumFollowLevel);
            }
        }
    }

    private void RefreshMarker()
    {
        if (!_vm.HasPosition)
        {
            if (_vehicleShown)
            {
                // Clear removes the shared feature from the layer. The next fix adds it again and
                // resets its Styles.
                _vehicleLayer.Clear();
                _vehicleShown = false;
                _vehicleLayer.DataHasChanged();
                _control.RefreshGraphics();
            }

            return;
        }

        var (x, y) = SphericalMercator.FromLonLat(_vm.Longitude, _vm.Latitude);
        _vehicleFeature.Point.X = x;
        _vehicleFeature.Point.Y = y;

        // 마커 스타일 객체를 만들지 않고 재사용 인스턴스의 회전값만 바꾼다.
        _liveStyle.SymbolRotation = _vm.YawDegrees;
        _staleStyle.SymbolRotation = _vm.YawDegrees;

        // RefreshMarker 는 매 위치 갱신마다 호출되지만 Styles 는 처음 표시할 때와
        // 정지↔라이브 전환에서만 다시 설정한다.
        if (!_vehicleShown)
        {
            _vehicleFeature.Styles.Clear();
            _vehicleFeature.Styles.Add(_vm.IsStale ? _staleStyle : _liveStyle);
            _vehicleLayer.Add(_vehicleFeature);
            _vehicleShown = true;
            _vehicleShownStale = _vm.IsStale;
        }
        else if (_vehicleShownStale != _vm.IsStale)
        {
            _vehicleFeature.Styles.Clear();
            _vehicleFeature.Styles.Add(_vm.IsStale ? _staleStyle : _liveStyle);
            _vehicleShownStale = _vm.IsStale;
        }

        // The feature's point is changed in place, so the layer must be told that its data
        // changed.
        _vehicleLayer.DataHasChanged();
        _control.RefreshGraphics();
    }

    private void OnTrailChanged()
    {
        if (!_initialViewApplied)
        {
            return;
        }

        RefreshTrail();
    }

    /// <summary>
    /// 비행 자국(폴리라인)을 별도 레이어에 그린다. 기체 마커 갱신과 분리해, 샘플이
    /// 추가됐을 때만(<see cref="OnTrailChanged"/>) 호출된다. 기체 마커 피처를 건드리지 않는다.
    /// 피처를 다시 만들지 않도록 기존 피처의 지오메트리만 교체한다.
    /// </summary>
    private void RefreshTrail()
    {
        var trail = _vm.Trail;
        // A LineString needs at least two points. With zero or one sample, the trail feature is
        // removed.
        if (trail.Count < 2)
        {
            if (_trailFeature is not null)
            {
                _trailLayer.Clear();
                _trailFeature = null;
                _trailLayer.DataHasChanged();
                _control.RefreshGraphics();
            }

            return;
        }

        var coords = new Coordinate[trail.Count];
        for (var i = 0; i < coords.Length; i++)
        {
            var (lat, lon) = trail[i];
            // Trail entries are (lat, lon), but FromLonLat takes longitude first.
            var (x, y) = SphericalMercator.FromLonLat(lon, lat);
            coords[i] = new Coordinate(x, y);
        }

        var geometry = new LineString(coords);
        if (_trailFeature is null)
        {
            _trailFeature = new GeometryFeature(geometry);
            _trailFeature.Styles.Add(_trailStyle);
            _trailLayer.Add(_trailFeature);
        }
        else
        {
            _trailFeature.Geometry = geometry;
            // Marks the feature as changed after its geometry was swapped.
            _trailFeature.Modified();
        }

        _trailLayer.DataHasChanged();
        _control.RefreshGraphics();
    }

    /// <summary>
    /// 공급자가 바뀔 때만 타일 레이어를 교체한다. 새 레이어를 먼저 넣은 뒤 이전 레이어를 제거하여
    /// 교체 순간의 빈 화면을 줄이고, 이전 레이어는 명시해서 해제한다.
    /// </summary>
    private void OnProviderChanged(MapTileProvider provider)
    {
        var previous = _tileLayer;
        _tileLayer = MapTileLayerFactory.Create(provider, _cacheRoot);
        // Inserting at index 0 keeps the new tile layer beneath the trail and the marker.
        _map.Layers.Insert(0, _tileLayer, 0);
        _map.Layers.Remove(previous);
        // The layer is removed from the map before it is disposed, so the map never renders a
        // disposed layer.
        previous.Dispose();
        _control.RefreshGraphics();
    }

    // ── 사용자 드래그로 기체 추적 해제 ──────────────────────────

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _pressed = true;
        _pressPoint = e.GetPosition(_control);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_pressed || !_vm.FollowVehicle)
        {
            return;
        }

        // Squared distances avoid a square root. With 8 px the limit is 64, so a move of (6, 6)
        // gives 72 and turns following off.
        var delta = e.GetPosition(_control) - _pressPoint;
        if (delta.X * delta.X + delta.Y * delta.Y > DragDisablesFollow * DragDisablesFollow)
        {
            _vm.FollowVehicle = false;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _pressed = false;

        // 오른쪽 버튼을 놓으면 지도 메뉴를 연다.
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            OpenMenuAt(e.GetPosition(_control));
            e.Handled = true;
        }
    }

    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _pressed = false;
    }

    /// <summary>
    /// 길게 누르기가 시작되면 그 위치에서 지도 메뉴를 연다.
    /// </summary>
    private void OnHolding(object? sender, HoldingRoutedEventArgs e)
    {
        if (e.HoldingState == HoldingState.Started)
        {
            // The hold opens a menu rather than a pan, so movements after it must not count as a
            // drag that turns following off.
            _pressed = false;
            OpenMenuAt(e.Position);
            e.Handled = true;
        }
    }

    private void OpenMenuAt(Avalonia.Point position)
    {
        // Before the initial view exists, the viewport has no size for ScreenToWorld.
        if (!_initialViewApplied || _disposed)
        {
            return;
        }

        var world = _map.Navigator.Viewport.ScreenToWorld(position.X, position.Y);
        var (longitude, latitude) = SphericalMercator.ToLonLat(world.X, world.Y);

        // 지도 바깥(위도 ±90 초과)이나 유한하지 않은 좌표는 좌표 없는 항목이 된다.
        _menuPointText = double.IsFinite(latitude) && double.IsFinite(longitude) && Math.Abs(latitude) <= 90
            ? NavigationViewModel.FormatCoordinate(latitude, longitude)
            : null;
        _menuPointHeader.Header = _menuPointText ?? "좌표 없음";
        _menuCopyPoint.IsEnabled = _menuPointText is not null;
        _menuCopyVehicle.IsEnabled = _vm.HasPosition;
        _menuClearTrail.IsEnabled = _vm.HasTrail;
        _menu.Open(_control);
    }

    private void OnCopyPointClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CopyText(_menuPointText);
    }

    private void OnCopyVehicleClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CopyText(_vm.VehicleCoordinateText);
    }

    private void OnClearTrailClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _vm.ClearTrail();
    }

    private async void CopyText(string? text)
    {
        // A missing text or a control without a TopLevel clipboard does nothing.
        if (text is null || TopLevel.GetTopLevel(_control)?.Clipboard is not { } clipboard)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(text);
        }
        catch (Exception)
        {
        }
    }

    private static ScaleBarWidget CreateScaleBar(Map map)
    {
        var scaleBar = new ScaleBarWidget(map, projection: null)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            ScaleBarMode = ScaleBarMode.Single,
            UnitConverter = MetricUnitConverter.Instance,
            SecondaryUnitConverter = null,
            TextColor = Color.FromArgb(255, 232, 236, 242),
            Halo = Color.FromArgb(220, 12, 14, 18),
        };
        return scaleBar;
    }

    private void OnControlAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // 앱 리소스는 컨트롤이 비주얼 트리에 붙은 뒤에야 찾을 수 있으므로 이때 다시 적용한다.
        ApplyScaleBarResources();
    }

    private void ApplyScaleBarResources()
    {
        // A missing resource, or one of the wrong type, leaves the scale bar's current value in
        // place.
        if (_control.TryFindResource("PaddingPanel", out var value) && value is Avalonia.Thickness padding)
        {
            // Thickness maps to MRect as left, top, right, bottom.
            _scaleBar.Margin = new Mapsui.MRect(padding.Left, padding.Top, padding.Right, padding.Bottom);
        }

        if (_control.TryFindResource("FontSizeCaption", out var text) && text is double font)
        {
            _scaleBar.Font = new Mapsui.Styles.Font { Size = font };
        }

        _control.RefreshGraphics();
    }

    // ── 해제 ────────────────────────────────────────────────────

    /// <summary>
    /// 모든 핸들러를 제거하고, 초기 뷰가 적용됐다면 현재 뷰를 기억시킨 뒤
    /// 지도 컨트롤과 지도를 해제한다.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // View model and input handlers are removed first, so no event reaches the map after it is
        // disposed.
        _vm.MarkerChanged -= OnMarkerChanged;
        _vm.FollowResumed -= CenterOnVehicle;
        _vm.TrailChanged -= OnTrailChanged;
        _vm.ProviderChanged -= OnProviderChanged;

        _control.SizeChanged -= OnSizeChanged;
        _control.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        _control.RemoveHandler(InputElement.PointerMovedEvent, OnPointerMoved);
        _control.RemoveHandler(InputElement.PointerReleasedEvent, OnPointerReleased);
        _control.RemoveHandler(InputElement.PointerCaptureLostEvent, OnPointerCaptureLost);
        _control.RemoveHandler(InputElement.HoldingEvent, OnHolding);
        _control.AttachedToVisualTree -= OnControlAttached;
        _menuCopyPoint.Click -= OnCopyPointClick;
        _menuCopyVehicle.Click -= OnCopyVehicleClick;
        _menuClearTrail.Click -= OnClearTrailClick;
        _menu.Close();

        // The view is saved only if one was ever applied, and it must be read before the map is
        // disposed.
        if (_initialViewApplied)
        {
            var viewport = _map.Navigator.Viewport;
            var (longitude, latitude) = SphericalMercator.ToLonLat(viewport.CenterX, viewport.CenterY);
            _vm.RememberView(latitude, longitude, MapZoom.LevelForResolution(viewport.Resolution));
        }

        ((global::System.IDisposable)_control).Dispose();
        _map.Dispose();
    }

    // ── 유틸 ────────────────────────────────────────────────────

    private static MPoint ToPoint(double lat, double lon)
    {
        // Arguments are taken as (lat, lon) and passed to FromLonLat in (lon, lat) order.
        var (x, y) = SphericalMercator.FromLonLat(lon, lat);
        return new MPoint(x, y);
    }

    private static List<double> BuildResolutions(int maxLevel)
    {
        // Levels 0 through maxLevel inclusive. For example, maxLevel 19 gives 20 resolutions.
        var list = new List<double>(maxLevel + 1);
        for (var level = 0; level <= maxLevel; level++)
        {
            list.Add(MapZoom.ResolutionForLevel(level));
        }

        return list;
    }

    // 기체 마커. 회전(SymbolRotation)은 YawDegrees 를 그대로 따른다.
    private static SymbolStyle CreateMarkerStyle(Color fill, float opacity)
    {
        return new SymbolStyle
        {
            // 삼각형 심볼로 그리고, 회전으로 진행 방향을 나타낸다.
            SymbolType = SymbolType.Triangle,
            SymbolScale = 0.8,
            Fill = new Brush(fill),
            Outline = new Pen(Color.White, 2),
            RotateWithMap = true,
            Opacity = opacity,
        };
    }
}
