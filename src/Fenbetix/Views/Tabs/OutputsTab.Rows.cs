/*
 * Builds one row of an outputs list in code. Each row is a three-column grid with a name label, a
 * 0–100 progress meter and a value text, all bound to the row's data context through Name, Percent
 * and ValueDisplay. Motor rows fade when IsActive is false, and servo rows add a "servo" class to
 * the meter. Column widths are read from application resources once, when the row is built, while
 * height, margin, font sizes and brush follow their resources live.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;

namespace Fenbetix.Views.Tabs;

public partial class OutputsTab : UserControl
{
    private static Control BuildMotorRow()
    {
        var grid = BuildRowGrid();
        // The "!" path negates IsActive, so the "inactive" class is present exactly while IsActive
        // is false.
        grid.BindClass("inactive", new Binding("!IsActive"), null);
        // The style is added to this grid's own Styles, so the 0.45 opacity dims only this row.
        grid.Styles.Add(new Style(x => x.OfType<Grid>().Class("inactive"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.45) }
        });
        AddRowContent(grid, "meter");
        return grid;
    }

    private static Control BuildServoRow()
    {
        var grid = BuildRowGrid();
        // Servo rows skip the inactive dimming, and their meter carries both "meter" and "servo".
        AddRowContent(grid, "meter", "servo");
        return grid;
    }

    private static Grid BuildRowGrid()
    {
        var grid = new Grid();
        // Binding to the resource observable lets the height follow later resource changes, unlike
        // the column widths.
        grid.Bind((AvaloniaProperty)Layoutable.HeightProperty, grid.GetResourceObservable("HeightRow"));
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = StaticWidth("WidthMotorLabel") });
        // The star column gives the meter all the space left between the two fixed-width columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = StaticWidth("WidthMotorValue") });
        return grid;
    }

    /// <summary>
    /// The meterClasses are added to the meter in the order given, and an empty array adds none.
    /// </summary>
    private static void AddRowContent(Grid grid, params string[] meterClasses)
    {
        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        grid.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.Bind((AvaloniaProperty)TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeMeta"));

        var meter = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100
        };
        grid.Children.Add(meter);
        Grid.SetColumn(meter, 1);
        foreach (var meterClass in meterClasses)
        {
            meter.Classes.Add(meterClass);
        }
        // Percent is shown against the fixed Minimum 0 and Maximum 100 set above.
        meter.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        meter.Bind((AvaloniaProperty)Layoutable.MarginProperty, meter.GetResourceObservable("PaddingControl"));

        var value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        grid.Children.Add(value);
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("ValueDisplay"));
        value.Classes.Add("mono");
        value.Bind((AvaloniaProperty)TextBlock.FontSizeProperty, value.GetResourceObservable("FontSizeCaption"));
        value.Bind((AvaloniaProperty)TextBlock.ForegroundProperty, value.GetResourceObservable("TextSecondaryBrush"));
    }

    /// <summary>
    /// The lookup uses the current theme variant. A double is taken as pixels, so 120.0 becomes a
    /// 120-pixel width. A missing application, a missing key or any other type falls back to Auto.
    /// </summary>
    private static GridLength StaticWidth(string key)
    {
        var app = Application.Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var resource))
        {
            if (resource is GridLength length)
            {
                return length;
            }
            if (resource is double pixels)
            {
                return new GridLength(pixels);
            }
        }
        return GridLength.Auto;
    }
}
