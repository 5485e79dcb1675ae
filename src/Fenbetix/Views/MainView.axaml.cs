/*
 * Lays out the main shell: a menu rail, a side column holding the HUD and FC messages, and the tab
 * content. It also lets the user resize and redock these parts. The layout lives in the immutable
 * record _layout. Splitter and dock drags replace it while moving, CommitLayout sanitizes it and
 * hands it to the view model, and a layout coming back from the view model is redrawn only if it
 * differs. Size changes, template application and layout changes all run ApplyShellLayout. It
 * picks a wide, compact or narrow-band mode from the window width, then places the side column's
 * rows through ApplyRows.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Fenbetix.Controls;
using Fenbetix.Core.Layout;
using Fenbetix.Core.Settings;
using Fenbetix.ViewModels;

namespace Fenbetix.Views;

/// <summary>
/// 메인 창 본문 — 셸 배치(메뉴 레일·상황 열·HUD/메시지 행)를 나눔 막대와 도킹 손잡이로 조정한다.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>나눔 막대 두께 — App.axaml의 ShellSplitter 테마와 같다.</summary>
    private const double SplitterSize = 6;

    /// <summary>
    /// Template parts of MainTabs, found in AttachShellParts after the template is applied. They
    /// are null until then, so every use checks them first.
    /// </summary>
    private ShellSplitter? _navSplitter;
    private ShellSplitter? _sideSplitter;
    private Control? _sidePanel;
    private Control? _railGrip;
    /// <summary>
    /// These three are also template parts, found in the TemplateApplied handler. ApplyShellLayout
    /// returns early while any of them is null.
    /// </summary>
    private Grid? _body;
    private Control? _tabStrip;
    private Control? _tabContent;
    /// <summary>
    /// Splitter drags overwrite this on every move without saving it. Only CommitLayout sanitizes
    /// it and passes it to the view model.
    /// </summary>
    private ShellLayoutSettings _layout = ShellLayoutSettings.Default;
    /// <summary>
    /// Side column width dragged in a non-wide window. It is not part of _layout, so it never
    /// reaches the view model. Null means the width is derived from the window width.
    /// </summary>
    private double? _compactSideWidth;
    /// <summary>
    /// Size of the dragged area at drag start. Each DragDelta adds its offset to this value, not to
    /// the live size.
    /// </summary>
    private double _splitterDragStart;
    /// <summary>
    /// Dock drag state. _dockDrag is the pressed handle kind and is None when idle. _dockDragging
    /// becomes true only past the movement threshold. _dockDragStart is the press point in this
    /// view's coordinates. _dockPointer is the pointer that owns the drag.
    /// </summary>
    private DockDragKind _dockDrag;
    private bool _dockDragging;
    private Point _dockDragStart;
    private IPointer? _dockPointer;
    /// <summary>
    /// Drop target as one bool. For Nav and Side it means the right side; for Messages it means
    /// above the HUD. It also picks which zone is highlighted.
    /// </summary>
    private bool _dockTarget;
    /// <summary>
    /// The two zones on the overlay, in the order they were added. Index 1 is the zone for a true
    /// _dockTarget.
    /// </summary>
    private readonly System.Collections.Generic.List<Border> _dockZones = new();
    private MainViewModel? _viewModel;

    public MainView()
    {
        InitializeComponent();
        ModeBox.ItemsSource = Enum.GetValues<ConnectionMode>();
        // Template parts exist only after TemplateApplied fires, so the handler below captures
        // them and then runs the first layout pass.
        MainTabs.Template = new Avalonia.Controls.Templates.FuncControlTemplate<TabControl>(BuildShellTabTemplate);
        MainTabs.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(BuildTabStripPanel);
        MainTabs.TemplateApplied += (_, e) =>
        {
            _body = e.NameScope.Find<Grid>("PART_Body");
            _tabStrip = e.NameScope.Find<Control>("PART_TabStripHost");
            _tabContent = e.NameScope.Find<Control>("PART_ContentArea");
            AttachShellParts(e.NameScope);
            ApplyShellLayout();
        };
        // Named XAML parts exist right after InitializeComponent, so they can be wired here,
        // unlike the template parts.
        AttachShellNamedParts();
        // Any size change can switch between the wide, compact and narrow-band modes.
        SizeChanged += (_, _) => ApplyShellLayout();
        // FC 메시지: GCS 알림은 카드 높이의 1/3까지 두고, FC 메시지 줄이 늘면 맨 아래(새 줄)를 보인다.
        MessagesCard.SizeChanged += (_, e) => NoticesScroller.MaxHeight = e.NewSize.Height / 3;
        // Only a change in extent triggers the jump, so a user scrolling up by hand is left alone
        // until new content changes the extent.
        StatusTextScroller.ScrollChanged += (_, e) =>
        {
            if (e.ExtentDelta.Y != 0)
            {
                StatusTextScroller.ScrollToEnd();
            }
        };
        DataContextChanged += (_, _) => AttachViewModel(DataContext as MainViewModel);
    }

    /// <summary>창이 메뉴 레일·상황 열·본문을 나란히 둘 만큼 넓은가 — 아이콘 레일, 상황 열·본문의 최소 폭과 나눔 막대 둘.</summary>
    private bool IsWide => !(Bounds.Width > 0) || Bounds.Width >= Res("WidthNavRailIcons", 52)
        + Res("MinWidthTelemetryPanel", 180) + Res("MinWidthShellContent", 360) + SplitterSize * 2;

    /// <summary>좁은 창에서도 상황 열을 본문 옆에 둘 자리가 없을 때 — 상황 열이 본문 위의 띠가 된다.</summary>
    private bool IsNarrowBand => !IsWide
        && Bounds.Width < Res("MinWidthTelemetryPanel", 180) + Res("MinWidthShellContent", 360) + SplitterSize;

    /// <summary>지금 그리는 배치 — 좁은 창에서는 도킹 위치와 저장된 크기를 쓰지 않는다.</summary>
    private ShellLayoutSettings EffectiveLayout => IsWide
        ? _layout
        : _layout with { NavOnRight = false, MessagesAboveHud = false, NavWidth = null, HudHeight = null };

    /// <summary>상황 열의 기본 폭 — 테마의 WidthTelemetryPanel.</summary>
    private double DefaultSideWidth =>
        this.TryFindResource("WidthTelemetryPanel", out var value) && value is GridLength { IsAbsolute: true } width
            ? width.Value
            : 300;

    /// <summary>테마의 길이 값, 없으면 <paramref name="fallback"/>.</summary>
    private double Res(string key, double fallback) =>
        this.TryFindResource(key, out var value) && value is double d ? d : fallback;

    /// <summary>
    /// The side splitter is hidden when the telemetry panel is hidden and in the narrow band.
    /// </summary>
    private void SetSplitterShown(bool shown)
    {
        if (_sideSplitter is not null) _sideSplitter.IsVisible = shown;
    }

    private void SetTabsShown(bool shown)
    {
        if (_tabContent is not null) _tabContent.IsVisible = shown;
    }

    /// <summary>
    /// The old view model is unsubscribed before the new one is subscribed, so a replaced view
    /// model no longer drives this view. Passing the same instance again does nothing, which
    /// prevents a double subscription.
    /// </summary>
    private void AttachViewModel(MainViewModel? viewModel)
    {
        if (ReferenceEquals(viewModel, _viewModel)) return;
        if (_viewModel is not null) _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = viewModel;
        // If MainTabs' Tag holds a control, it gets the view model directly as its DataContext.
        if (MainTabs.Tag is Control side) side.DataContext = viewModel;
        if (viewModel is null) return;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.BeginViewTabTracking();
        // The view model's stored layout is drawn at once, unless it equals what is already drawn.
        OnShellLayoutFromViewModel(viewModel.ShellLayout);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_viewModel is null) return;
        // A change in the collapse state reruns the full layout pass.
        if (e.PropertyName == nameof(MainViewModel.ShellLayout)) OnShellLayoutFromViewModel(_viewModel.ShellLayout);
        else if (e.PropertyName == nameof(MainViewModel.IsHudPanelCollapsed)) ApplyShellLayout();
    }

    /// <summary>
    /// Both buttons only set the view model flag; the layout follows through
    /// OnViewModelPropertyChanged.
    /// </summary>
    private void OnCollapseSidePanelClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) _viewModel.IsHudPanelCollapsed = true;
    }

    private void OnExpandSidePanelClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) _viewModel.IsHudPanelCollapsed = false;
    }

    private void AttachShellParts(INameScope scope)
    {
        _navSplitter = scope.Find<ShellSplitter>("PART_NavSplitter");
        _sideSplitter = scope.Find<ShellSplitter>("PART_SideSplitter");
        _sidePanel = scope.Find<Control>("PART_SidePanel");
        _railGrip = scope.Find<Control>("PART_RailGrip");

        if (_navSplitter is not null)
        {
            // The drag starts from the effective nav width, so a rail with no saved width starts
            // from the width the theme gives it.
            _navSplitter.DragStarted += (_, _) => _splitterDragStart = NavWidthNow(EffectiveLayout);
            _navSplitter.DragDelta += OnNavSplitterDelta;
            _navSplitter.DragCompleted += (_, _) => CommitNavWidth();
            // Reset drops the saved width, and the rail goes back to choosing its form from the
            // window width.
            _navSplitter.ResetRequested += (_, _) => CommitLayout(_layout with { NavWidth = null });
            _navSplitter.ContextMenu = BuildLayoutMenu();
        }
        if (_sideSplitter is not null)
        {
            _sideSplitter.DragStarted += (_, _) => _splitterDragStart = SideWidthNow(EffectiveLayout);
            _sideSplitter.DragDelta += OnSideSplitterDelta;
            _sideSplitter.DragCompleted += (_, _) =>
            {
                // In a non-wide window the width lives only in _compactSideWidth, so nothing is
                // committed.
                if (IsWide) CommitLayout(_layout);
            };
            _sideSplitter.ResetRequested += (_, _) =>
            {
                // In a wide window the reset is saved; otherwise only the local compact width is
                // cleared, and SideWidthNow derives one again.
                if (IsWide) CommitLayout(_layout with { SidePanelWidth = null });
                else
                {
                    _compactSideWidth = null;
                    ApplyShellLayout();
                }
            };
            _sideSplitter.ContextMenu = BuildLayoutMenu();
        }
        if (_railGrip is not null)
        {
            AttachDockHandle(_railGrip, DockDragKind.Nav);
        }
    }

    /// <summary>
    /// 상황 열 안의 이름 붙은 파트(HUD 나눔 막대·상황 열 그리드·도킹 손잡이)를 배선한다.
    /// </summary>
    private void AttachShellNamedParts()
    {
        // The HUD drag starts from the real height of the row the HUD is in, which is row 0 or row
        // 2 depending on MessagesAboveHud.
        HudSplitter.DragStarted += (_, _) =>
            _splitterDragStart = SidePanelGrid.RowDefinitions[Grid.GetRow(Hud)].ActualHeight;
        HudSplitter.DragDelta += OnHudSplitterDelta;
        HudSplitter.DragCompleted += (_, _) => CommitLayout(_layout);
        HudSplitter.ResetRequested += (_, _) => CommitLayout(_layout with { HudHeight = null });
        HudSplitter.ContextMenu = BuildLayoutMenu();
        // Row sizes depend on the side grid's own size, through the HUD height limit and the
        // beside/stacked fits, so they are recomputed whenever it resizes.
        SidePanelGrid.SizeChanged += (_, _) => ApplyRows(EffectiveLayout);
        AttachDockHandle(SideDragHandle, DockDragKind.Side);
        AttachDockHandle(MessagesDragHandle, DockDragKind.Messages);
    }

    /// <summary>뷰모델에서 배치 설정이 오면 그 값을 그린다 — 같은 값이면 아무것도 하지 않는다.</summary>
    private void OnShellLayoutFromViewModel(ShellLayoutSettings layout)
    {
        // Records compare by value, so a layout echoed back by the view model after CommitLayout
        // stops here instead of being redrawn.
        if (_layout == layout) return;
        _layout = layout;
        ApplyShellLayout();
    }

    /// <summary>배치를 다듬어 적용하고 뷰모델에 넘긴다.</summary>
    private void CommitLayout(ShellLayoutSettings layout)
    {
        // Drags store raw values in _layout; sanitizing happens here, just before the value leaves
        // this view.
        _layout = ShellLayout.Sanitize(layout);
        ApplyShellLayout();
        if (DataContext is MainViewModel vm)
            vm.ShellLayout = _layout;
    }

    /// <summary>
    /// <see cref="EffectiveLayout"/>에 맞춰 셸의 열 순서·폭·나눔 막대와 접기 아이콘을 맞춘다.
    /// 좁은 밴드에서는 상황 열을 본문 위의 한 행으로 옮긴다.
    /// </summary>
    private void ApplyShellLayout()
    {
        if (_body is null || _tabStrip is null || _tabContent is null || _sidePanel is null)
            return;

        // With the theme fallbacks, wide means at least 52+180+360+12 = 604 px, and the narrow
        // band applies below 180+360+6 = 546 px. A 580 px window is compact: the menu becomes a
        // strip and the side column stays beside the content. A width of 0 or NaN before the first
        // layout counts as wide.
        var wide = IsWide;
        var layout = EffectiveLayout;

        var order = ShellLayout.ColumnOrder(layout.NavOnRight, layout.SidePanelOnRight);
        // Col maps a slot to its grid column in the current order; a slot not found in the order
        // falls back to column 0.
        int Col(ShellSlot slot) { for (var c = 0; c < order.Count; c++) if (order[c] == slot) return c; return 0; }

        var narrowBand = IsNarrowBand;
        // 낮은 창·좁은 배치 — 상태 띠(Grid.short/.narrow)와 텔레메트리 차트(TabControl.short)가 이 클래스를 본다.
        var isShort = Bounds.Height > 0 && Bounds.Height < Res("HeightWindowShort", 700);
        // With the fallback, a window under 700 px tall gets the short class; a height of 0 before
        // layout never does.
        MainTabs.Classes.Set("short", isShort);
        ShellGrid.Classes.Set("short", isShort);
        ShellGrid.Classes.Set("narrow", !wide);

        // Wide: the tab strip is the rail in the Nav column, spanning all three rows. Otherwise it
        // is a one-row strip in row 1 above the content column.
        Grid.SetColumn(_tabStrip, wide ? Col(ShellSlot.Nav) : Col(ShellSlot.Content));
        // 넓은 창에서는 메뉴 레일이 제 열을 위아래로 다 쓴다 — 내용 위 Auto 행을 레일 높이로 늘리지 않게.
        Grid.SetRow(_tabStrip, wide ? 0 : 1);
        Grid.SetRowSpan(_tabStrip, wide ? 3 : 1);
        // In the narrow band the side column moves into the content column and uses only row 0.
        // Otherwise it spans every row of its own column.
        Grid.SetColumn(_sidePanel, narrowBand ? Col(ShellSlot.Content) : Col(ShellSlot.Side));
        Grid.SetRowSpan(_sidePanel, narrowBand ? 1 : 3);
        Grid.SetColumn(_tabContent, Col(ShellSlot.Content));
        // Row 0 is given a height only in the narrow band; in every other mode it is collapsed to
        // zero.
        _body.RowDefinitions[0].Height = narrowBand
            ? new GridLength(ShellLayout.CompactBandHeight(Bounds.Height, Res("MinHeightHudPanel", 120)), GridUnitType.Pixel)
            : new GridLength(0);
        if (_navSplitter is not null)
        {
            Grid.SetColumn(_navSplitter, Col(ShellSlot.NavSplitter));
            _navSplitter.IsVisible = wide;
        }
        if (_railGrip is not null) _railGrip.IsVisible = wide; // 메뉴 도킹은 넓은 창에서만
        if (_sideSplitter is not null)
        {
            Grid.SetColumn(_sideSplitter, Col(ShellSlot.SideSplitter));
        }
        ApplyNavWidth(wide, layout);
        var columns = _body.ColumnDefinitions;
        var sideColumn = columns[Col(ShellSlot.Side)];
        var contentColumn = columns[Col(ShellSlot.Content)];

        // The rail and both splitter columns size to their content. The rail's width comes from
        // the tab strip's own Width, set in ApplyNavWidth.
        foreach (var slot in new[] { ShellSlot.Nav, ShellSlot.NavSplitter, ShellSlot.SideSplitter })
        {
            columns[Col(slot)].MinWidth = 0;
            columns[Col(slot)].Width = GridLength.Auto;
        }

        // Three cases. A hidden telemetry panel leaves the side column auto-sized with no
        // splitter. The narrow band zeroes the side column, since the panel now sits in row 0.
        // Otherwise the side column gets a pixel width from SideWidthNow and the theme minimum. In
        // all three, content takes the remaining star width.
        if (!TelemetryPanel.IsVisible)
        {
            SetSplitterShown(false);
            SetTabsShown(true);
            contentColumn.MinWidth = 0;
            contentColumn.Width = GridLength.Star;
            sideColumn.MinWidth = 0;
            sideColumn.Width = GridLength.Auto;
        }
        else if (narrowBand)
        {
            SetSplitterShown(false);
            SetTabsShown(true);
            contentColumn.MinWidth = 0;
            contentColumn.Width = GridLength.Star;
            sideColumn.MinWidth = 0;
            sideColumn.Width = new GridLength(0);
        }
        else
        {
            SetSplitterShown(true);
            SetTabsShown(true);
            contentColumn.MinWidth = 0;
            contentColumn.Width = GridLength.Star;
            sideColumn.MinWidth = Res("MinWidthTelemetryPanel", 180);
            sideColumn.Width = new GridLength(SideWidthNow(layout), GridUnitType.Pixel);
        }

        // With the side column on the right, collapse shows a right chevron and expand a left one;
        // on the left side this is mirrored. In the narrow band, collapse points up.
        var towardContent = layout.SidePanelOnRight;
        if (this.TryFindResource(narrowBand ? "IconChevronUp" : towardContent ? "IconChevronRight" : "IconChevronLeft", out var collapse)
            && collapse is Geometry collapseGeometry)
            CollapseIcon.Data = collapseGeometry;
        if (this.TryFindResource(towardContent ? "IconChevronLeft" : "IconChevronRight", out var expand)
            && expand is Geometry expandGeometry)
            ExpandIcon.Data = expandGeometry;

        // Rows are placed last because they depend on the mode and layout set above.
        ApplyRows(layout);
    }

    /// <summary>
    /// 메뉴 레일의 폭과 형태(아이콘만/라벨 포함)를 정한다 — 폭이 정해져 있으면 그 한계 안에서,
    /// 없으면 창 폭으로 형태만 고른다. 좁은 창에서는 폭을 두지 않는다.
    /// </summary>
    private void ApplyNavWidth(bool wide, ShellLayoutSettings layout)
    {
        if (_tabStrip is null) return;
        // 좁은 창에서는 메뉴가 내용 위의 가로 띠가 된다.
        if (MainTabs.ItemsPanelRoot is StackPanel strip)
        {
            // Wide gives a vertical rail with no horizontal scrolling. Otherwise the strip is
            // horizontal and can scroll sideways when the tabs overflow.
            strip.Orientation = wide ? Orientation.Vertical : Orientation.Horizontal;
            if (strip.FindAncestorOfType<ScrollViewer>() is { } scroll)
                scroll.HorizontalScrollBarVisibility = wide ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }
        if (!wide)
        {
            _tabStrip.ClearValue(WidthProperty);
            MainTabs.Classes.Set("railIcons", false);
            return;
        }
        // When a saved width falls in the icon form, the fixed width is dropped so the icon rail
        // keeps its natural size.
        if (layout.NavWidth is { } requested)
        {
            var (width, railIcons) = NavWidthLimits(requested);
            MainTabs.Classes.Set("railIcons", railIcons);
            if (railIcons)
                _tabStrip.ClearValue(WidthProperty);
            else
                _tabStrip.Width = width;
        }
        else
        {
            _tabStrip.ClearValue(WidthProperty);
            // With no saved width, the form follows the window: under 1100 px wide (fallback), the
            // rail shows icons only.
            MainTabs.Classes.Set("railIcons", Bounds.Width > 0 && Bounds.Width < Res("WidthNavRailLabels", 1100));
        }
    }

    /// <summary>요청된 메뉴 레일 폭을 테마 값의 한계로 다듬고 아이콘 레일 여부를 돌려준다.</summary>
    private (double Width, bool RailIcons) NavWidthLimits(double requested)
        => ShellLayout.NavWidth(requested,
            Res("WidthNavRailIcons", 52),
            Res("WidthNavRailLabelsMin", 140),
            Res("MaxWidthNavRail", 320));

    /// <summary>지금의 메뉴 레일 폭 — 좁은 창에서는 0이다.</summary>
    private double NavWidthNow(ShellLayoutSettings layout)
    {
        if (!IsWide) return 0;
        if (layout.NavWidth is { } requested)
            return NavWidthLimits(requested).Width;
        // This mirrors the choice in ApplyNavWidth. An unknown width or one of at least 1100 px
        // gives 172; narrower windows give 52 (fallbacks). Example: a 900 px window with no saved
        // width yields 52.
        if (!(Bounds.Width > 0) || !(Bounds.Width < Res("WidthNavRailLabels", 1100)))
            return Res("WidthNavRail", 172);
        return Res("WidthNavRailIcons", 52);
    }

    /// <summary>지금의 상황 열 폭 — 좁은 창에서는 별도의 폭을 쓴다.</summary>
    private double SideWidthNow(ShellLayoutSettings layout)
    {
        // Room taken by the rail and splitters. Wide windows count the rail plus two splitters;
        // non-wide windows count no rail and one splitter. Example: a wide window with an icon
        // rail gives 52 + 12 = 64.
        var navSpace = NavWidthNow(layout) + SplitterSize * (IsWide ? 2 : 1);
        // Until the user drags in a non-wide window, the compact width is computed from the window
        // width.
        if (!IsWide && _compactSideWidth is null)
        {
            return ShellLayout.CompactSideWidth(Bounds.Width, navSpace,
                Res("MinWidthTelemetryPanel", 180), Res("MinWidthShellContent", 360));
        }

        // The requested width is the saved width when wide, or the compact drag width otherwise.
        // It falls back to the theme default (300 fallback) and is then limited by the minimum,
        // the window width and the content minimum.
        var requested = (IsWide ? layout.SidePanelWidth : _compactSideWidth) ?? DefaultSideWidth;
        return ShellLayout.SideWidth(requested, Res("MinWidthTelemetryPanel", 180), Bounds.Width, navSpace,
            Res("MinWidthShellContent", 360));
    }

    /// <summary>
    /// 상황 열 안의 HUD·메시지 행을 배치한다 — 좁은 밴드에서는 나란히, 좁은 창에서는
    /// 위아래로 쌓고, 넓은 창에서는 설정된 HUD 높이와 순서를 따른다.
    /// </summary>
    private void ApplyRows(ShellLayoutSettings layout)
    {
        var wide = IsWide;
        // Messages can be above the HUD only in a wide window. The two rows are 0 and 2, on either
        // side of the splitter in row 1.
        var messagesTop = wide && layout.MessagesAboveHud;
        var hudRow = messagesTop ? 2 : 0;
        var messagesRow = messagesTop ? 0 : 2;

        Grid.SetRow(Hud, hudRow);
        Grid.SetRow(MessagesCard, messagesRow);
        HudSplitter.IsVisible = wide && TelemetryPanel.IsVisible;

        var rows = SidePanelGrid.RowDefinitions;
        var columns = SidePanelGrid.ColumnDefinitions;
        rows[1].Height = GridLength.Auto; // 나눔 막대 행
        // Every mode resets these shared values first, so switching modes leaves no row or column
        // sizes from the previous mode.
        rows[messagesRow].Height = GridLength.Star;
        columns[0].Width = GridLength.Star;
        columns[1].Width = new GridLength(0);
        Grid.SetColumn(Hud, 0);
        Grid.SetColumn(MessagesCard, 0);
        MessagesCard.IsVisible = true;

        var size = SidePanelGrid.Bounds.Size;

        // In the narrow band, the HUD and messages share row 0 side by side. If FitBeside reports
        // no room, messages are hidden and the HUD takes the full width.
        if (IsNarrowBand)
        {
            var (telemetryWidth, beside) = ShellLayout.FitBeside(
                size.Width, size.Height, Res("MinWidthTelemetryPanel", 180));
            rows[0].Height = GridLength.Star;
            rows[2].Height = new GridLength(0);
            Grid.SetRow(MessagesCard, 0);
            columns[0].Width = beside
                ? new GridLength(telemetryWidth, GridUnitType.Pixel)
                : GridLength.Star;
            columns[1].Width = beside
                ? GridLength.Star
                : new GridLength(0);
            Grid.SetColumn(MessagesCard, 1);
            MessagesCard.IsVisible = beside;
            Hud.VerticalAlignment = VerticalAlignment.Top;
            MessagesCard.Margin = this.TryFindResource("MarginLeftS", out var narrowMarginValue)
                && narrowMarginValue is Thickness narrowMargin ? narrowMargin : default;
            return;
        }

        // Compact stacked mode gives the HUD row the first value from FitStacked, and messages
        // fill the star row. The minimum passed in includes the margin above the messages card.
        if (!wide)
        {
            var extraHeight = this.TryFindResource("MarginAboveS", out var topMarginValue)
                && topMarginValue is Thickness topMargin ? topMargin.Top : 0;
            var (messagesHeight, messagesVisible) = ShellLayout.FitStacked(
                size.Width, size.Height, Res("MinHeightFcMessages", 80) + extraHeight);
            rows[hudRow].Height = size.Height > 0
                ? new GridLength(messagesHeight, GridUnitType.Pixel)
                : GridLength.Auto; // 아직 크기가 없으면 내용대로
            MessagesCard.IsVisible = messagesVisible;
            Hud.VerticalAlignment = VerticalAlignment.Top;
            MessagesCard.Margin = new Thickness(0, extraHeight, 0, 0);
            return;
        }

        // A saved HUD height is limited by HudHeightNow, and the HUD is centred in it. Without
        // one, the row follows the HUD's content.
        if (layout.HudHeight is { } requestedHeight)
        {
            rows[hudRow].Height = new GridLength(HudHeightNow(requestedHeight), GridUnitType.Pixel);
            Hud.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            rows[hudRow].Height = GridLength.Auto; // 텔레메트리의 필요량을 따른다
            Hud.VerticalAlignment = VerticalAlignment.Top;
        }

        MessagesCard.Margin = new Thickness(0);
    }

    /// <summary>요청된 HUD 높이를 상황 열 높이와 최소 높이의 한계 안으로 다듬는다.</summary>
    private double HudHeightNow(double requested)
    {
        // The available height is the side grid minus the splitter when it is shown. HudHeight is
        // then given the HUD and messages minimums (fallbacks 120 and 80).
        var total = SidePanelGrid.Bounds.Height
                    - (HudSplitter.IsVisible ? SplitterSize : 0);
        return ShellLayout.HudHeight(requested, Res("MinHeightHudPanel", 120), total,
            Res("MinHeightFcMessages", 80));
    }

    private void OnNavSplitterDelta(object? sender, ShellSplitterEventArgs e)
    {
        if (!IsWide) return;
        // The offset is multiplied by WidthSign for the dock side before being added to the start
        // width. Math.Max keeps the width positive; the limits apply in ApplyNavWidth and on
        // commit.
        var proposed = _splitterDragStart + ShellLayout.WidthSign(_layout.NavOnRight) * e.Offset;
        _layout = _layout with { NavWidth = Math.Max(1, proposed) };
        ApplyShellLayout();
    }

    private void CommitNavWidth()
    {
        // Nothing is saved when the window isn't wide or no width was dragged.
        if (!IsWide || _layout.NavWidth is not { } width) return;
        CommitLayout(_layout with { NavWidth = NavWidthLimits(width).Width });
    }

    private void OnSideSplitterDelta(object? sender, ShellSplitterEventArgs e)
    {
        // Unlike the nav and HUD drags, this drag also works in non-wide windows, where it writes
        // _compactSideWidth instead.
        var layout = EffectiveLayout;
        var proposed = _splitterDragStart + ShellLayout.WidthSign(layout.SidePanelOnRight) * e.Offset;
        var navSpace = NavWidthNow(layout) + SplitterSize * (IsWide ? 2 : 1);
        var width = ShellLayout.SideWidth(proposed, Res("MinWidthTelemetryPanel", 180), Bounds.Width, navSpace,
            Res("MinWidthShellContent", 360));
        if (IsWide) _layout = _layout with { SidePanelWidth = width };
        else _compactSideWidth = width;
        ApplyShellLayout();
    }

    private void OnHudSplitterDelta(object? sender, ShellSplitterEventArgs e)
    {
        if (!IsWide) return;
        var proposed = _splitterDragStart
                       + ShellLayout.HudHeightSign(_layout.MessagesAboveHud) * e.Offset;
        _layout = _layout with { HudHeight = HudHeightNow(proposed) };
        // Only the rows change during a HUD drag, so the full shell pass is skipped.
        ApplyRows(_layout);
    }

    private void AttachDockHandle(Control handle, DockDragKind kind)
    {
        // Every handle shares the move and release handlers; the kind recorded at press decides
        // which drag it is.
        handle.PointerPressed += (_, e) => OnDockPressed(handle, kind, e);
        handle.PointerMoved += OnDockMoved;
        handle.PointerReleased += OnDockReleased;
        // Losing capture for any other reason cancels the drag without applying it.
        handle.PointerCaptureLost += (_, _) => EndDockDrag(apply: false);
        handle.ContextMenu = BuildLayoutMenu();
    }

    private void OnDockPressed(Control handle, DockDragKind kind, PointerPressedEventArgs e)
    {
        // Only one dock drag runs at a time, only in wide windows and only with the left button.
        if (!IsWide || _dockDrag != DockDragKind.None
            || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
        _dockDrag = kind;
        _dockDragging = false;
        _dockDragStart = e.GetPosition(this);
        _dockPointer = e.Pointer;
        // Capture keeps move and release events on the handle even when the pointer leaves it.
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void OnDockMoved(object? sender, PointerEventArgs e)
    {
        // Events from any pointer other than the one that started the drag are ignored.
        if (_dockDrag == DockDragKind.None || ReferenceEquals(e.Pointer, _dockPointer) == false) return;
        if (!_dockDragging)
        {
            // 포인터 캡처로 끌기를 구현한다 — 테마의 SizeDragThreshold만큼 움직여야 끌기가 시작된다.
            var moved = e.GetPosition(this) - _dockDragStart;
            var threshold = Res("SizeDragThreshold", 4d);
            // With the 4 px fallback threshold, a move of (3, 3) is still a click, while (5, 0)
            // starts the drag and shows the zones.
            if (Math.Abs(moved.X) < threshold && Math.Abs(moved.Y) < threshold) return;
            _dockDragging = true;
            ShowDockZones();
        }
        // Points are in MainTabs coordinates, the same space as the overlay zones.
        UpdateDockTarget(e.GetPosition(MainTabs));
        e.Handled = true;
    }

    private void OnDockReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dockDrag == DockDragKind.None || ReferenceEquals(e.Pointer, _dockPointer) == false) return;
        // A press released before the threshold was passed applies nothing.
        if (_dockDragging) UpdateDockTarget(e.GetPosition(MainTabs));
        EndDockDrag(apply: _dockDragging);
        // The drag state is already cleared, so the PointerCaptureLost raised here finds no active
        // drag and returns at once.
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private void EndDockDrag(bool apply)
    {
        if (_dockDrag == DockDragKind.None) return;
        // Kind and target are read before the reset below clears them.
        var kind = _dockDrag;
        var target = _dockTarget;
        _dockDrag = DockDragKind.None;
        _dockDragging = false;
        _dockPointer = null;
        DockOverlay.IsVisible = false;
        DockOverlay.Children.Clear();
        _dockZones.Clear();

        // If the window became narrow during the drag, the overlay closes and nothing changes.
        if (!apply || !IsWide) return;
        var layout = kind switch
        {
            DockDragKind.Nav => _layout with { NavOnRight = target },
            DockDragKind.Side => _layout with { SidePanelOnRight = target },
            DockDragKind.Messages => _layout with { MessagesAboveHud = target },
            _ => _layout,
        };
        // Dropping on the current side yields an equal record, so nothing is committed.
        if (layout != _layout) CommitLayout(layout);
    }

    private void ShowDockZones()
    {
        DockOverlay.Children.Clear();
        _dockZones.Clear();
        var width = MainTabs.Bounds.Width;
        var height = MainTabs.Bounds.Height;
        // The saved layout is used here rather than EffectiveLayout; dock drags start only in wide
        // windows, where the two are the same.
        var layout = _layout;

        switch (_dockDrag)
        {
            case DockDragKind.Nav:
                var navWidth = NavWidthNow(layout);
                // The left zone is added first, so index 1 is the right zone.
                var (navLeftX, navLeftWidth) = ShellLayout.NavZone(false, navWidth, width);
                var (navRightX, navRightWidth) = ShellLayout.NavZone(true, navWidth, width);
                AddZone(navLeftX, 0, navLeftWidth, height, "메뉴를 왼쪽에");
                AddZone(navRightX, 0, navRightWidth, height, "메뉴를 오른쪽에");
                // The target starts at the current placement, so the current spot is highlighted
                // until the pointer moves over the other zone.
                _dockTarget = layout.NavOnRight;
                break;
            case DockDragKind.Side:
                var navSpace = NavWidthNow(layout) + SplitterSize;
                var sideWidth = SideWidthNow(layout);
                var (sideLeftX, sideLeftWidth) = ShellLayout.SideZone(false, layout.NavOnRight,
                    navSpace, sideWidth, width);
                var (sideRightX, sideRightWidth) = ShellLayout.SideZone(true, layout.NavOnRight,
                    navSpace, sideWidth, width);
                AddZone(sideLeftX, 0, sideLeftWidth, height, "HUD·메시지를 왼쪽에");
                AddZone(sideRightX, 0, sideRightWidth, height, "HUD·메시지를 오른쪽에");
                _dockTarget = layout.SidePanelOnRight;
                break;
            case DockDragKind.Messages:
                // TranslatePoint gives null when the two visuals share no root; the origin is used
                // then.
                var topLeft = SidePanelGrid.TranslatePoint(default, MainTabs) ?? default;
                var size = SidePanelGrid.Bounds;
                var middle = size.Height / 2;
                // The lower half is added first (index 0) and the upper half second (index 1), so
                // a true MessagesAboveHud highlights the upper zone.
                AddZone(topLeft.X, topLeft.Y + middle, size.Width, size.Height - middle, "FC 메시지를 HUD 아래로");
                AddZone(topLeft.X, topLeft.Y, size.Width, middle, "FC 메시지를 HUD 위로");
                _dockTarget = layout.MessagesAboveHud;
                break;
        }
        SetActiveZone();
        DockOverlay.IsVisible = true;
    }

    private void AddZone(double x, double y, double width, double height, string label)
    {
        // Negative sizes from the zone math are clamped to zero.
        var zone = new Border
        {
            Width = Math.Max(0, width),
            Height = Math.Max(0, height),
            Child = new TextBlock { Text = label },
        };
        zone.Classes.Add("dockZone");
        Canvas.SetLeft(zone, x);
        Canvas.SetTop(zone, y);
        DockOverlay.Children.Add(zone);
        _dockZones.Add(zone);
    }

    private void UpdateDockTarget(Point point)
    {
        switch (_dockDrag)
        {
            case DockDragKind.Nav:
            case DockDragKind.Side:
                // Nav and Side drops depend only on the x position across MainTabs.
                _dockTarget = ShellLayout.DropOnRight(point.X, MainTabs.Bounds.Width);
                break;
            case DockDragKind.Messages:
                var topLeft = SidePanelGrid.TranslatePoint(default, MainTabs) ?? default;
                // The Messages drop compares y with the side grid's top and height in MainTabs
                // coordinates.
                _dockTarget = ShellLayout.DropMessagesAbove(point.Y, topLeft.Y, SidePanelGrid.Bounds.Height);
                break;
        }
        SetActiveZone();
    }

    private void SetActiveZone()
    {
        // At most one of the two zones gets the active class; with no zones nothing happens.
        for (var i = 0; i < _dockZones.Count; i++)
            _dockZones[i].Classes.Set("active", i == (_dockTarget ? 1 : 0));
    }
}
