/*
 * Builds a collapsible card showing a titled group of telemetry rows for whatever data context it
 * receives. The open state, visibility, title, row count and row list all bind to that context,
 * with the open state written back two-way. The header lines up an icon, the title and a count
 * pill; each row's control comes from Build_7 with the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

public partial class TelemetryTab : UserControl
{
    private sealed partial class XamlClosure_13
    {
        public static object? Build_6(IServiceProvider serviceProvider)
        {
            var expander = new Expander
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            expander.Classes.Add("group");
            expander.Classes.Add("cardExpander");
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
            expander.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            // Padding follows the "PaddingRow" resource as an observable, so it picks up the value
            // once the control can resolve it and tracks later changes.
            expander.Bind(TemplatedControl.PaddingProperty, expander.GetResourceObservable("PaddingRow"));

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            header.Bind(StackPanel.SpacingProperty, header.GetResourceObservable("GapMedium"));

            var icon = new PathIcon();
            icon.Classes.Add("groupIcon");
            // The icon geometry is read once; with no application, a missing resource or a value
            // that isn't a Geometry, the icon stays empty.
            if (Application.Current != null && Application.Current.TryFindResource("IconPulse", out var iconData))
            {
                icon.Data = iconData as Geometry;
            }
            header.Children.Add(icon);

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("subsection");
            header.Children.Add(title);

            var countPill = new Border();
            countPill.Classes.Add("countPill");
            var countText = new TextBlock();
            // Shows how many items are in Rows, the same collection the list below renders.
            countText.Bind(TextBlock.TextProperty, new Binding("Rows.Count"));
            countPill.Child = countText;
            header.Children.Add(countPill);

            expander.Header = header;

            var rows = new ItemsControl();
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
            // Both template arguments are ignored; each row control takes its item through the
            // data context the ItemsControl gives it.
            rows.ItemTemplate = new FuncDataTemplate<TelemetryRowViewModel>(
                (_, _) => Build_7(serviceProvider) as Control);
            expander.Content = rows;

            return expander;
        }
    }
}
