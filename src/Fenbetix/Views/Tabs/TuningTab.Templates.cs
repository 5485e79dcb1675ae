/*
 * Holds code-built templates for the tuning tab, kept as static fields so one instance can be
 * shared. SecondsTemplate formats a bound number, WrapItemsPanel lays items out in wrapping rows,
 * and SeriesToggleTemplate builds a check box whose content row shows a swatch, a name and a value
 * taken from the item. Spacing, sizes and brushes are set by resource key through BindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;

namespace Fenbetix.Views.Tabs;

public partial class TuningTab : UserControl
{
    /// <summary>Shows the bound value as whole seconds.</summary>
    public static readonly IDataTemplate SecondsTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock();
        // With no path, the binding reads the data context itself, and the "0" format rounds to a
        // whole number before the suffix, so 12.6 shows as 13.
        text.Bind(TextBlock.TextProperty, new Binding { StringFormat = "{0:0}초" });
        return text;
    });

    /// <summary>Wrapping items panel spaced by the theme gaps.</summary>
    public static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() =>
    {
        var panel = new WrapPanel();
        BindResource(panel, WrapPanel.ItemSpacingProperty, "GapMedium");
        BindResource(panel, WrapPanel.LineSpacingProperty, "GapSmall");
        return panel;
    });

    /// <summary>Series toggle: check box with a colour swatch, a label and a muted value.</summary>
    public static readonly IDataTemplate SeriesToggleTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var toggle = new CheckBox();
        // TwoWay lets a click write IsSelected back to the item, not just display it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));
        toggle.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        BindResource(content, StackPanel.SpacingProperty, "GapSmall");
        // The check box hosts the whole row, so clicking the swatch or the text also toggles it.
        toggle.Content = content;

        var swatch = new Rectangle();
        BindResource(swatch, Layoutable.WidthProperty, "SizeLegendSwatch");
        BindResource(swatch, Layoutable.HeightProperty, "SizeLegendSwatch");
        swatch.Bind(Shape.FillProperty, new Binding("Brush"));
        BindResource(swatch, Rectangle.RadiusXProperty, "RadiusLegendSwatch");
        BindResource(swatch, Rectangle.RadiusYProperty, "RadiusLegendSwatch");
        swatch.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(swatch);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(label, TextBlock.FontSizeProperty, "FontSizeMeta");
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        var reading = new TextBlock();
        reading.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        BindResource(reading, TextBlock.FontSizeProperty, "FontSizeMeta");
        // The mono font is looked up once when the control is built rather than bound; if the key
        // is missing or is not a FontFamily, the default font stays.
        if (Application.Current?.TryFindResource("MonoFontFamily", out object? font) == true && font is FontFamily family)
            reading.FontFamily = family;
        BindResource(reading, TextBlock.ForegroundProperty, "TextMutedBrush");
        reading.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(reading);

        return toggle;
    });
}
