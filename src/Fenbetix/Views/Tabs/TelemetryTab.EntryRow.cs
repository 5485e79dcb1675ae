/*
 * Builds one telemetry entry row whose bindings all resolve against the row's inherited data
 * context. The row shows the entry name, a stale tag, the displayed value and a chart toggle
 * button, and offers copying the value through a context menu.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>텔레메트리 탭 뷰.</summary>
public partial class TelemetryTab : UserControl
{
    private Control BuildEntryRow()
    {
        // A transparent brush rather than no background makes the whole row hit-testable, so
        // right-clicking anywhere on it opens the menu.
        var row = new Border { Background = Brushes.Transparent };
        row.Classes.Add("kvRow");
        row.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        var menu = new ContextMenu();
        row.ContextMenu = menu;
        var copyItem = new MenuItem { Header = "값 복사" };
        menu.Items.Add(copyItem);
        copyItem.AddHandler(MenuItem.ClickEvent, OnCopyValueClick, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        var grid = new Grid();
        row.Child = grid;
        // The name column takes the leftover width; the tag, value and button columns size to
        // their content.
        grid.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto");
        // IsStale drives both the grid's opacity and its tooltip through converters.
        grid.Bind(Visual.OpacityProperty, new Binding("IsStale") { Converter = ModeConverters.StaleOpacity });
        grid.Bind(ToolTip.TipProperty, new Binding("IsStale") { Converter = ModeConverters.StaleTip });

        var key = new TextBlock();
        grid.Children.Add(key);
        Grid.SetColumn(key, 0);
        key.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        key.Classes.Add("key");

        var staleTag = new Border();
        grid.Children.Add(staleTag);
        Grid.SetColumn(staleTag, 1);
        staleTag.Classes.Add("tag");
        staleTag.Classes.Add("warn");
        staleTag.Bind(Layoutable.MarginProperty, staleTag.GetResourceObservable("MarginHorizontalS"));
        staleTag.Bind(Visual.IsVisibleProperty, new Binding("IsStale"));
        staleTag.Child = new TextBlock { Text = "오래됨" };

        var value = new TextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Display"));
        value.Classes.Add("value");
        // A shared minimum width from resources keeps values lined up across rows.
        value.Bind(Layoutable.MinWidthProperty, value.GetResourceObservable("WidthValueColumn"));

        var chartToggle = new Button();
        grid.Children.Add(chartToggle);
        Grid.SetColumn(chartToggle, 3);
        chartToggle.Classes.Add("iconButton");
        chartToggle.Classes.Add("chartToggle");
        // The "charted" class is set on the button while IsCharted is true.
        chartToggle.BindClass("charted", new Binding("IsCharted"), null);
        chartToggle.Bind(Button.CommandProperty, new Binding("ToggleChartCommand"));
        // For DisplayName "CPU" the accessible name becomes "CPU 그래프에 넣기·빼기".
        chartToggle.Bind(AutomationProperties.NameProperty, new Binding("DisplayName") { StringFormat = "{0} 그래프에 넣기·빼기" });
        ToolTip.SetTip(chartToggle, "이 값의 최근 변화를 탭 위 그래프에 넣거나 뺍니다.");

        var icon = new PathIcon();
        chartToggle.Content = icon;
        // The geometry is looked up once here; if the resource is missing, the cast yields null
        // and the icon stays empty.
        icon.Data = this.FindResource("IconNavTelemetry") as Geometry;

        return row;
    }
}
