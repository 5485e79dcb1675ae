/*
 * Builds small Avalonia controls for the parameters tab in code, and wires each one to whatever
 * data context it ends up under through bindings. Spacing, heights, padding and margins come from
 * resource lookups that are observed by key, so these controls follow later changes to those
 * resources. The path button takes its command from the enclosing UserControl's data context and
 * passes its own data item as the parameter. The node header shows the icon and the count pill
 * only for nodes whose IsParameter is false.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenbetix.Views.Tabs;

public partial class ParametersTab : UserControl
{
    private WrapPanel BuildMediumGapPanel()
    {
        var panel = new WrapPanel();
        // ItemSpacing is bound to the resource observable instead of being read once, so a later
        // change to GapMedium also respaces the panel.
        panel.Bind(WrapPanel.ItemSpacingProperty, panel.GetResourceObservable("GapMedium"));
        return panel;
    }

    private CheckBox BuildOptionCheckBox()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Text"));
        // The binding is TwoWay so that when the user toggles the box, the new state is written
        // back to the item's IsChecked.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(IsEnabledProperty, new Binding("IsEditable"));
        return checkBox;
    }

    private WrapPanel BuildSmallGapPanel()
    {
        var panel = new WrapPanel();
        panel.Bind(WrapPanel.ItemSpacingProperty, panel.GetResourceObservable("GapSmall"));
        return panel;
    }

    private Button BuildPathButton()
    {
        var button = new Button();
        button.Classes.Add("secondary");
        // The command lives on the tab's data context, not on the item, so the binding climbs to
        // the nearest UserControl ancestor and reads its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ShowParameterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // An empty Binding yields the button's own data context, so the bound item itself becomes
        // the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The accessible name is the bound item formatted into a fixed template.
        button.Bind(AutomationProperties.NameProperty, new Binding { StringFormat = "{0}(으)로 이동" });
        button.Bind(MinHeightProperty, button.GetResourceObservable("HeightControl"));
        button.Bind(TemplatedControl.PaddingProperty, button.GetResourceObservable("PaddingControl"));

        var text = new TextBlock();
        button.Content = text;
        // Shows the item itself, converted to text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return button;
    }

    private StackPanel BuildNodeHeader()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        var icon = new PathIcon();
        panel.Children.Add(icon);
        icon.Classes.Add("inlineIcon");
        icon.Data = this.FindResource("ParamIconFolder") as Geometry;
        icon.Bind(MarginProperty, icon.GetResourceObservable("MarginRightM"));
        // The "!" negates IsParameter, so the icon is visible only when IsParameter is false.
        icon.Bind(IsVisibleProperty, new Binding("!IsParameter"));

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Classes.Add("nodeName");
        // Adds the "leaf" style class while IsParameter is true and removes it otherwise.
        name.BindClass("leaf", new Binding("IsParameter"), null);
        name.Bind(TextBlock.TextProperty, new Binding("Title"));

        var countPill = new Border();
        panel.Children.Add(countPill);
        countPill.Classes.Add("countPill");
        countPill.Bind(MarginProperty, countPill.GetResourceObservable("MarginLeftM"));
        countPill.Bind(IsVisibleProperty, new Binding("!IsParameter"));

        var count = new TextBlock();
        countPill.Child = count;
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));

        return panel;
    }
}
