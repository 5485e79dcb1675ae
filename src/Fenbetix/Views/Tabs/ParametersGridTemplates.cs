/*
 * Builds the cells of the parameter grid in code, one factory per column, each returning a
 * template that Avalonia calls to make fresh controls for a row. Every binding path starts at
 * "Raw", so a cell's DataContext must be a ParameterRowVm exposing those properties. The controls
 * bind to the DataContext instead of reading the row argument once, so a reused cell follows
 * whichever row it is given. Style classes such as "modified", "invalid", "num" and "fc" carry the
 * look, which the styles supply.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Tabs;

namespace Fenbetix.Views.Tabs;

internal static class ParametersGridTemplates
{
    /// <summary>
    /// The name cell's border gets the "modified" class while Raw.Modified is true and shows
    /// Raw.ToolTip on hover. The margin is a dynamic resource, so it follows a later change to
    /// "PaddingInput".
    /// </summary>
    public static IDataTemplate NameCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var border = new Border();
        border.Classes.Add("nameCell");
        border.BindClass("modified", new Binding("Raw.Modified"), null);
        border.Bind(ToolTip.TipProperty, new Binding("Raw.ToolTip"));
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, new Binding("Raw.Name"));
        tb.Bind(Layoutable.MarginProperty, new DynamicResourceExtension("PaddingInput"));
        border.Child = tb;
        return border;
    });

    /// <summary>
    /// Stacks a text box and a toggle switch in one Panel; Raw.IsNumeric shows the box and
    /// Raw.IsToggle shows the switch, so the row's flags decide which editor appears.
    /// </summary>
    public static IDataTemplate ValueCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var panel = new Panel();

        var tb = new TextBox();
        tb.Classes.Add("cellEdit");
        tb.BindClass("modified", new Binding("Raw.Modified"), null);
        tb.BindClass("invalid", new Binding("Raw.InvalidColor"), null);
        tb.Bind(TextBox.TextProperty, new Binding("Raw.Text"));
        // For toggle rows the box is also read-only, and its opacity comes from StaleOpacity
        // applied to the same flag.
        tb.Bind(TextBox.IsReadOnlyProperty, new Binding("Raw.IsToggle"));
        tb.Bind(Visual.IsVisibleProperty, new Binding("Raw.IsNumeric"));
        tb.Bind(ToolTip.TipProperty, new Binding("Raw.ToolTip"));
        tb.Bind(Visual.OpacityProperty, new Binding("Raw.IsToggle") { Converter = ModeConverters.StaleOpacity });
        tb.Bind(Layoutable.MinHeightProperty, new DynamicResourceExtension("HeightControl"));
        tb.Bind(TemplatedControl.PaddingProperty, new DynamicResourceExtension("PaddingInput"));
        panel.Children.Add(tb);

        var toggle = new ToggleSwitch();
        toggle.Classes.Add("paramSwitch");
        toggle.Classes.Add("cellSwitch");
        toggle.BindClass("modified", new Binding("Raw.Modified"), null);
        // TwoWay writes a flip of the switch back to Raw.IsToggleOn, not only reading it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("Raw.IsToggleOn", BindingMode.TwoWay));
        toggle.Bind(Visual.IsVisibleProperty, new Binding("Raw.IsToggle"));
        toggle.OnContent = "켬";
        toggle.OffContent = "끔";
        // Gives accessibility tools the parameter name, since the switch itself shows only its on
        // and off labels.
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Raw.Name"));
        panel.Children.Add(toggle);

        return panel;
    });

    /// <summary>
    /// The read-only columns are plain TextBlocks styled as numbers; this one also adds "fc".
    /// </summary>
    public static IDataTemplate FcValueCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var tb = new TextBlock();
        tb.Classes.Add("num");
        tb.Classes.Add("fc");
        tb.Bind(TextBlock.TextProperty, new Binding("Raw.FcValue"));
        return tb;
    });

    public static IDataTemplate MinCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var tb = new TextBlock();
        tb.Classes.Add("num");
        tb.Bind(TextBlock.TextProperty, new Binding("Raw.Min"));
        return tb;
    });

    public static IDataTemplate MaxCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var tb = new TextBlock();
        tb.Classes.Add("num");
        tb.Bind(TextBlock.TextProperty, new Binding("Raw.Max"));
        return tb;
    });

    public static IDataTemplate DefaultCell() => new FuncDataTemplate<ParameterRowVm>((r, _) =>
    {
        var tb = new TextBlock();
        tb.Classes.Add("num");
        tb.Bind(TextBlock.TextProperty, new Binding("Raw.Default"));
        return tb;
    });
}
