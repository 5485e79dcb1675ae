/*
 * Builds in code the control template for the main view's tab control, which would otherwise be
 * written in XAML, plus the vertical panel that lays out its tab items. BuildShellTabTemplate
 * takes the templated owner and a name scope, builds a bordered five-column grid, and registers
 * each named part in the scope. The template code can then find the tab strip, splitters, side
 * panel and content hosts by name. Owner properties such as brushes, padding, selected content and
 * Tag reach the parts through template bindings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Fenbetix.Controls;

namespace Fenbetix.Views;

public partial class MainView : UserControl
{
    private static Control BuildShellTabTemplate(TemplatedControl owner, INameScope scope)
    {
        // The outer Border copies the owner's border, background and alignment values through
        // template bindings. Setting those properties on the tab control therefore styles the
        // whole shell.
        var root = new Border();
        root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), BindingPriority.Template);
        root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty), BindingPriority.Template);
        root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty), BindingPriority.Template);
        root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
        root.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty), BindingPriority.Template);
        root.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty), BindingPriority.Template);

        // The grid holds every part and is registered under the same name it carries. The other
        // parts are registered this way too, so they can be found by name in the scope.
        var body = new Grid { Name = "PART_Body" };
        root.Child = body;
        scope.Register("PART_Body", body);

        // Row 0 has zero height and nothing is placed only in it. The splitters and side panel
        // span all three rows (row 0 with span 3), so they run the full height. The tab strip sits
        // in the Auto row 1, and the content fills the star row 2.
        body.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(new GridLength(0, GridUnitType.Pixel)),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(new GridLength(1, GridUnitType.Star)),
        };

        // Sets the width at Template priority, the same priority as the other part settings in
        // this template, instead of a local value.
        ColumnDefinition Column(GridLength width)
        {
            var column = new ColumnDefinition();
            column.SetValue(ColumnDefinition.WidthProperty, width, BindingPriority.Template);
            return column;
        }

        // Columns in order: 0 Auto, which holds no child here; 1 Auto for the menu splitter; 2 the
        // side panel; 3 Auto for the side splitter; 4 star for the tab strip and content.
        body.ColumnDefinitions.Add(Column(GridLength.Auto));
        body.ColumnDefinitions.Add(Column(GridLength.Auto));

        var telemetryColumn = new ColumnDefinition();
        // The side panel width comes from theme resources found from the owner. If a resource is
        // missing or is not a GridLength or double, the setting is skipped. The column then keeps
        // the ColumnDefinition default of 1*, shares leftover space equally with column 4, and has
        // no minimum width.
        if (owner.TryFindResource("WidthTelemetryPanel", out var width) && width is GridLength telemetryWidth)
            telemetryColumn.SetValue(ColumnDefinition.WidthProperty, telemetryWidth, BindingPriority.Template);
        if (owner.TryFindResource("MinWidthTelemetryPanel", out var minWidth) && minWidth is double telemetryMinWidth)
            telemetryColumn.SetValue(ColumnDefinition.MinWidthProperty, telemetryMinWidth, BindingPriority.Template);
        body.ColumnDefinitions.Add(telemetryColumn);

        body.ColumnDefinitions.Add(Column(GridLength.Auto));
        body.ColumnDefinitions.Add(Column(new GridLength(1, GridUnitType.Star)));

        // Tab strip with its drag grip
        var tabStripHost = new Border { Name = "PART_TabStripHost" };
        // The tab strip host goes in row 1 of column 4. It sits above the selected content and
        // beside the splitters and side panel, not above them.
        body.Children.Add(tabStripHost);
        scope.Register("PART_TabStripHost", tabStripHost);
        tabStripHost.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
        tabStripHost.SetValue(Grid.ColumnProperty, 4, BindingPriority.Template);

        var tabStripDock = new DockPanel();
        tabStripHost.Child = tabStripDock;

        // The grip docks to the top of the strip and starts hidden. It has a screen-reader name
        // and a tooltip, and carries the dragHandle class so styles can target it.
        var railGrip = new Border { Name = "PART_RailGrip" };
        tabStripDock.Children.Add(railGrip);
        scope.Register("PART_RailGrip", railGrip);
        railGrip.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
        railGrip.Classes.Add("dragHandle");
        railGrip.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        railGrip.SetValue(AutomationProperties.NameProperty, "메뉴 위치 옮기기", BindingPriority.Template);
        railGrip.SetValue(ToolTip.TipProperty, "끌어서 메뉴를 왼쪽이나 오른쪽 끝에 붙입니다. 오른쪽 단추로 배치 메뉴.", BindingPriority.Template);

        var gripIcon = new PathIcon();
        railGrip.Child = gripIcon;
        gripIcon.Classes.Add("dragGrip");
        // The grip icon gets its geometry only when the resource exists and is a Geometry;
        // otherwise the PathIcon has no data.
        if (owner.TryFindResource("IconDragGripHorizontal", out var gripData) && gripData is Geometry gripGeometry)
            gripIcon.SetValue(PathIcon.DataProperty, gripGeometry, BindingPriority.Template);

        var tabStripScroll = new ScrollViewer { Name = "PART_TabStripScroll" };
        tabStripDock.Children.Add(tabStripScroll);
        scope.Register("PART_TabStripScroll", tabStripScroll);
        // Both scroll bars are disabled, so the items are measured within the available size and
        // the strip does not scroll.
        tabStripScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);
        tabStripScroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled, BindingPriority.Template);

        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        tabStripScroll.Content = itemsPresenter;
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        // The presenter takes its layout panel from the owner's ItemsPanel, such as the stack
        // returned by BuildTabStripPanel.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty), BindingPriority.Template);

        // Menu width splitter
        var navSplitter = new ShellSplitter { Name = "PART_NavSplitter" };
        body.Children.Add(navSplitter);
        scope.Register("PART_NavSplitter", navSplitter);
        navSplitter.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
        // The splitter sits in column 1, between the empty Auto column 0 and the side panel, spans
        // all rows, and starts hidden.
        navSplitter.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
        navSplitter.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        navSplitter.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        navSplitter.SetValue(AutomationProperties.NameProperty, "메뉴 너비 조절", BindingPriority.Template);
        navSplitter.SetValue(ToolTip.TipProperty, "끌어서 메뉴 폭을 바꿉니다. 좁히면 기호만 남습니다. 두 번 누르면 기본 폭.", BindingPriority.Template);

        // HUD and message side panel
        var sidePanel = new ContentPresenter { Name = "PART_SidePanel" };
        body.Children.Add(sidePanel);
        scope.Register("PART_SidePanel", sidePanel);
        sidePanel.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
        sidePanel.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
        sidePanel.SetValue(Grid.ColumnProperty, 2, BindingPriority.Template);
        // The side panel shows whatever object is in the owner's Tag. Setting Tag on the tab
        // control therefore fills column 2; a null Tag leaves it empty.
        sidePanel.Bind(ContentPresenter.ContentProperty, new TemplateBinding(Control.TagProperty), BindingPriority.Template);

        // This splitter stays visible by default. It sits in Auto column 3 between the side panel
        // and the star column.
        var sideSplitter = new ShellSplitter { Name = "PART_SideSplitter" };
        body.Children.Add(sideSplitter);
        scope.Register("PART_SideSplitter", sideSplitter);
        sideSplitter.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
        sideSplitter.SetValue(Grid.RowSpanProperty, 3, BindingPriority.Template);
        sideSplitter.SetValue(Grid.ColumnProperty, 3, BindingPriority.Template);
        sideSplitter.SetValue(AutomationProperties.NameProperty, "HUD·메시지 너비 조절", BindingPriority.Template);
        sideSplitter.SetValue(ToolTip.TipProperty, "끌어서 HUD·메시지 칸 폭을 바꿉니다. 두 번 누르면 기본 폭.", BindingPriority.Template);

        // Selected tab content
        var contentArea = new Panel { Name = "PART_ContentArea" };
        body.Children.Add(contentArea);
        scope.Register("PART_ContentArea", contentArea);
        contentArea.SetValue(Grid.RowProperty, 2, BindingPriority.Template);
        contentArea.SetValue(Grid.ColumnProperty, 4, BindingPriority.Template);
        // Clipping keeps content larger than row 2, column 4 from drawing over the tab strip or
        // the side panel.
        contentArea.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        // The secondary host shares the primary host's padding and alignments but starts hidden
        // and has no content binding here. Because it is added first, the primary host is drawn
        // above it in the Panel.
        var secondaryContentHost = new ContentPresenter { Name = "PART_SelectedContentHost2" };
        contentArea.Children.Add(secondaryContentHost);
        scope.Register("PART_SelectedContentHost2", secondaryContentHost);
        secondaryContentHost.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        secondaryContentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty), BindingPriority.Template);
        secondaryContentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty), BindingPriority.Template);
        secondaryContentHost.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);

        var contentHost = new ContentPresenter { Name = "PART_SelectedContentHost" };
        contentArea.Children.Add(contentHost);
        scope.Register("PART_SelectedContentHost", contentHost);
        // The primary host shows the tab control's selected content, laid out with its selected
        // content template and inset by the owner's Padding.
        contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty), BindingPriority.Template);
        contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty), BindingPriority.Template);
        contentHost.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
        contentHost.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(TabControl.HorizontalContentAlignmentProperty), BindingPriority.Template);
        contentHost.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(TabControl.VerticalContentAlignmentProperty), BindingPriority.Template);
        contentHost.Bind(ContentPresenter.ContentProperty, new TemplateBinding(TabControl.SelectedContentProperty), BindingPriority.Template);
        contentHost.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(TabControl.SelectedContentTemplateProperty), BindingPriority.Template);

        return root;
    }

    /// <summary>
    /// Returns a new StackPanel each call, so no panel instance is shared between owners. The panel
    /// stacks tab items vertically.
    /// </summary>
    private static Panel BuildTabStripPanel()
    {
        var panel = new StackPanel();
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    }
}
