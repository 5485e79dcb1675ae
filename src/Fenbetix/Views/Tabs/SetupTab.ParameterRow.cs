/*
 * Builds, in code, the control tree for one parameter row of the setup tab, with each part bound
 * by path to the row's DataContext: description, name, editors, value tags, hint, status and
 * action buttons. BuildParameterRow lays out four groups in a grid and uses BuildValueTag and
 * BuildActionButton for the repeated pieces. Sizes and gaps are passed as resource keys, such as
 * HeightControl and GapSmall, to BindResource rather than set as numbers. No value is read at
 * build time except the button icon geometry. The "modified" and "error" classes and most
 * visibility come from view-model flags, so one template serves every parameter.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    // Row template for a single parameter: title, editor, details and actions.
    private Control BuildParameterRow()
    {
        // The outer border takes the "modified" class whenever IsModified is true, so styles can
        // mark an edited row as a whole.
        var row = new Border();
        row.Classes.Add("paramRow");
        row.BindClass("modified", new Binding("IsModified"), null);

        // No child sets Grid.Row or Grid.Column here, so all four groups sit in row 0, column 0
        // unless a style keyed on their sg- class places them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        grid.Classes.Add("setupGrid");
        BindResource(grid, Layoutable.MinHeightProperty, "HeightRow");
        row.Child = grid;

        var title = new StackPanel();
        title.Classes.Add("sg-title");
        BindResource(title, StackPanel.SpacingProperty, "GapReadoutRow");
        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("Description"));
        titleText.Classes.Add("rowTitle");
        title.Children.Add(titleText);

        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        BindResource(nameLine, StackPanel.SpacingProperty, "GapSmall");
        var nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Classes.Add("rowName");
        nameLine.Children.Add(nameText);
        // The fixed edited tag is shown only while IsModified is true, matching the row and value
        // box classes.
        var editedTag = new Border { Child = new TextBlock { Text = "편집됨" } };
        editedTag.Classes.Add("tag");
        editedTag.Classes.Add("warn");
        editedTag.Bind(Visual.IsVisibleProperty, new Binding("IsModified"));
        nameLine.Children.Add(editedTag);
        title.Children.Add(nameLine);
        grid.Children.Add(title);

        // A plain Panel overlays its children in one area, so the number box, switch and combo box
        // share the same space. ShowNumberEditor, ShowSwitch and HasChoices decide which is
        // visible, and if more than one is true they draw on top of each other.
        var edit = new Panel();
        edit.Classes.Add("sg-edit");
        var valueBox = new TextBox();
        valueBox.Bind(TextBox.TextProperty, new Binding("EditText"));
        valueBox.Classes.Add("numEdit");
        valueBox.BindClass("modified", new Binding("IsModified"), null);
        valueBox.Bind(Visual.IsVisibleProperty, new Binding("ShowNumberEditor"));
        valueBox.Bind(ToolTip.TipProperty, new Binding("NumberEditorTip"));
        BindResource(valueBox, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(valueBox, TemplatedControl.PaddingProperty, "PaddingInput");
        edit.Children.Add(valueBox);

        var toggle = new ToggleSwitch { OnContent = "켬", OffContent = "끔" };
        toggle.Classes.Add("paramSwitch");
        // TwoWay is set so that flipping the switch writes IsOn back to the view model, not just
        // reads it.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn") { Mode = BindingMode.TwoWay });
        toggle.Bind(Visual.IsVisibleProperty, new Binding("ShowSwitch"));
        // When CanToggle is false the switch stays visible but cannot be changed.
        toggle.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        toggle.Bind(AutomationProperties.NameProperty, new Binding("SwitchAutomationName"));
        edit.Children.Add(toggle);

        var options = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        options.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChoice"));
        options.Bind(Visual.IsVisibleProperty, new Binding("HasChoices"));
        BindResource(options, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(options, TemplatedControl.PaddingProperty, "PaddingInput");
        edit.Children.Add(options);
        grid.Children.Add(edit);

        var detail = new StackPanel();
        detail.Classes.Add("sg-detail");
        BindResource(detail, StackPanel.SpacingProperty, "GapSmall");
        var values = new WrapPanel();
        BindResource(values, WrapPanel.ItemSpacingProperty, "GapSmall");
        BindResource(values, WrapPanel.LineSpacingProperty, "GapSmall");
        // Each tag pairs a fixed label with a bound text, here the current value and the default
        // value.
        values.Children.Add(BuildValueTag("FC 값", "ValueText"));
        values.Children.Add(BuildValueTag("기본", "DefaultText"));
        detail.Children.Add(values);

        var hint = new TextBlock();
        hint.Bind(TextBlock.TextProperty, new Binding("Note"));
        hint.Classes.Add("hint");
        // The hint is hidden when Note is null or empty, so an empty line does not take up
        // StackPanel spacing.
        hint.Bind(Visual.IsVisibleProperty, new Binding("Note") { Converter = StringConverters.IsNotNullOrEmpty });
        detail.Children.Add(hint);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        status.Classes.Add("status");
        // The status line keeps one element for both kinds of message: the "error" class follows
        // HasError, and visibility follows whether StatusMessage has text.
        status.BindClass("error", new Binding("HasError"), null);
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        detail.Children.Add(status);
        grid.Children.Add(detail);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Classes.Add("sg-actions");
        BindResource(actions, StackPanel.SpacingProperty, "GapSmall");
        // The write button is both enabled and styled "primary" only while IsModified is true, so
        // it stays inert until something has been edited.
        var write = BuildActionButton("outline", "IconUpload", "쓰기", "WriteCommand");
        write.BindClass("primary", new Binding("IsModified"), null);
        write.Bind(InputElement.IsEnabledProperty, new Binding("IsModified"));
        actions.Children.Add(write);
        actions.Children.Add(BuildActionButton("ghost", "IconUndo", "기본값", "ResetToDefaultCommand"));
        grid.Children.Add(actions);

        return row;
    }

    /// <summary>
    /// Builds a small label/value pair; it is static because it needs no resources, and the value
    /// binding resolves against the DataContext the tag inherits once placed in the row.
    /// </summary>
    private static Border BuildValueTag(string key, string valuePath)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        var keyText = new TextBlock { Text = key };
        keyText.Classes.Add("k");
        line.Children.Add(keyText);
        var valueText = new TextBlock();
        valueText.Classes.Add("v");
        valueText.Bind(TextBlock.TextProperty, new Binding(valuePath));
        line.Children.Add(valueText);

        var tag = new Border { Child = line };
        tag.Classes.Add("valueTag");
        return tag;
    }

    /// <summary>
    /// Creates a styled button whose Command is bound by path. Its icon geometry is looked up once
    /// with FindResource when the button is built, unlike the bound sizes and padding. If the key
    /// is missing or not a Geometry, the as cast gives null and the icon draws nothing.
    /// </summary>
    private Button BuildActionButton(string styleClass, string iconKey, string text, string commandPath)
    {
        var button = new Button();
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        BindResource(button, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(button, TemplatedControl.PaddingProperty, "PaddingControl");

        var content = new StackPanel();
        content.Classes.Add("btnContent");
        var icon = new PathIcon { Data = this.FindResource(iconKey) as Geometry };
        icon.Classes.Add("btnIcon");
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text });
        button.Content = content;
        return button;
    }
}
