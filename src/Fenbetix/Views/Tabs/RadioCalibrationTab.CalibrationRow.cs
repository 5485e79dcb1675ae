/*
 * Builds the grid for one calibration axis row. Its cells are filled by bindings to the row's data
 * context, and theme values come from resource lookups. Which column each cell lands in is set by
 * selector styles attached to the row rather than by direct Grid.Column assignments. A second set
 * of styles, matching only inside a TabControl with the "slim" class, moves those same cells into
 * a two-row layout.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using Fenbetix.Controls;
using Fenbetix.Services;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>
/// Configurator → Radio → Calibration. Each axis is shown as a row with its
/// name, its current value, a bargraph of the raw PWM value against the
/// observed and calibrated min/trim/max, and an extra note.
/// </summary>
public partial class RadioCalibrationTab : UserControl
{
    /// <summary>
    /// Builds one calibration row: name, value, PWM bargraph and extra note.
    /// Inside a slim tab control the bargraph moves to a second row spanning
    /// all columns and the note takes over the bargraph's column.
    /// </summary>
    private static Control BuildCalibrationRow()
    {
        var row = new Grid();
        // The "rcRow" class is what every placement selector below keys on, so renaming it here
        // breaks all cell positions.
        row.Classes.Add("rcRow");
        // The second row holds content only in the slim layout; its Auto height leaves it
        // collapsed otherwise.
        row.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
        };
        BindResource(row, Layoutable.MinHeightProperty, "HeightRow");

        // Shared size groups let name, value and extra columns keep one width across all rows
        // within a shared-size scope, while the star column gives the bargraph whatever width
        // remains.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "rcName" });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "rcValue" });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "rcExtra" });

        // Cells are positioned by styles instead of Grid.Column on each child so that the slim
        // styles further down can override the same properties.
        row.Styles.Add(new Style(x => x.OfType<Grid>().Class("rcRow").Child().OfType<TextBlock>().Class("rc-name"))
        {
            Setters = { new Setter(Grid.ColumnProperty, 0) }
        });
        row.Styles.Add(new Style(x => x.OfType<Grid>().Class("rcRow").Child().OfType<TextBlock>().Class("rc-value"))
        {
            Setters = { new Setter(Grid.ColumnProperty, 1) }
        });
        row.Styles.Add(new Style(x => x.OfType<Grid>().Class("rcRow").Child().OfType<PwmBarControl>())
        {
            Setters = { new Setter(Grid.ColumnProperty, 2) }
        });
        row.Styles.Add(new Style(x => x.OfType<Grid>().Class("rcRow").Child().OfType<TextBlock>().Class("rc-extra"))
        {
            Setters = { new Setter(Grid.ColumnProperty, 3) }
        });
        // The slim overrides are added after the default placements so that, when both match, they
        // take precedence. In slim mode the extra note spans columns 2 and 3.
        row.Styles.Add(new Style(x => x.OfType<TabControl>().Class("slim").Descendant()
            .OfType<Grid>().Class("rcRow").Child().OfType<TextBlock>().Class("rc-extra"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 2),
                new Setter(Grid.ColumnSpanProperty, 2),
            }
        });
        // In slim mode the bargraph drops to row 1 and spans all four columns, giving it the full
        // row width.
        row.Styles.Add(new Style(x => x.OfType<TabControl>().Class("slim").Descendant()
            .OfType<Grid>().Class("rcRow").Child().OfType<PwmBarControl>())
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 1),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 4),
            }
        });

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.Classes.Add("rc-name");
        // Binding paths resolve against the row's inherited DataContext, so this control expects a
        // per-axis item with these property names.
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        row.Children.Add(name);

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        value.Classes.Add("rc-value");
        value.Classes.Add("mono");
        // The text shows the preformatted CurrentPwmText, while the bargraph binds the numeric
        // CurrentPwm.
        value.Bind(TextBlock.TextProperty, new Binding("CurrentPwmText"));
        BindResource(value, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(value, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        BindResource(value, Layoutable.MarginProperty, "PaddingControl");
        row.Children.Add(value);

        var bar = new PwmBarControl
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The bar draws the live value against both observed and calibrated min/trim/max, so all
        // seven properties must be bound for the comparison to render.
        bar.Bind(PwmBarControl.ValueProperty, new Binding("CurrentPwm"));
        bar.Bind(PwmBarControl.ObservedMinProperty, new Binding("ObservedMin"));
        bar.Bind(PwmBarControl.ObservedTrimProperty, new Binding("ObservedTrim"));
        bar.Bind(PwmBarControl.ObservedMaxProperty, new Binding("ObservedMax"));
        bar.Bind(PwmBarControl.CalibratedMinProperty, new Binding("CalibratedMin"));
        bar.Bind(PwmBarControl.CalibratedTrimProperty, new Binding("CalibratedTrim"));
        bar.Bind(PwmBarControl.CalibratedMaxProperty, new Binding("CalibratedMax"));
        BindResource(bar, Layoutable.MinHeightProperty, "HeightRow");
        BindResource(bar, Layoutable.MarginProperty, "PaddingInput");
        row.Children.Add(bar);

        var extra = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
        };
        extra.Classes.Add("rc-extra");
        // The BannerInfoFg brush marks this note as informational text rather than a value.
        extra.Bind(TextBlock.TextProperty, new Binding("ExtraText"));
        BindResource(extra, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(extra, TextBlock.ForegroundProperty, "BannerInfoFg");
        BindResource(extra, Layoutable.MarginProperty, "PaddingControl");
        row.Children.Add(extra);

        return row;
    }

    /// <summary>
    /// Binds through the resource observable instead of reading the resource once, so the property
    /// updates whenever the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
