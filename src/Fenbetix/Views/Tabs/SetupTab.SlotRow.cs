/*
 * Builds in code the control tree for one slot row of the setup list. It is a bordered grid that
 * holds four stacks: the title, the choice combo, the value tags with status, and the action
 * buttons. Every part binds by path to a data context that exposes SlotNumber, IsActiveSlot,
 * PwmRangeText and a SetupItem. The small helpers below make the tags, value tags and icon
 * buttons, and BindResource ties sizes and gaps to resource keys. No Grid.Row or Grid.Column is
 * set on the four stacks; only their sg- classes tell them apart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Fenbetix.Views.Tabs;

public partial class SetupTab : UserControl
{
    /// <summary>
    /// 슬롯 행 템플릿: 제목(슬롯 번호·활성/편집됨 태그·이름), 선택 콤보, 값 태그(FC 값·기본)와 상태, 쓰기/기본값 버튼.
    /// </summary>
    private Border BuildSlotRow()
    {
        var row = new Border();
        row.Classes.Add("paramRow");
        // With a null source, BindClass reads the path from the row's DataContext and keeps the
        // class on only while the value is true.
        row.BindClass("active", new Binding("IsActiveSlot"), null);
        row.BindClass("modified", new Binding("SetupItem.IsModified"), null);

        // The grid has four columns, sized Auto, Auto, star and Auto, and four rows, all Auto.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        grid.Classes.Add("setupGrid");
        BindResource(grid, Layoutable.MinHeightProperty, "HeightRow");
        row.Child = grid;

        // 제목 영역
        var title = new StackPanel();
        title.Classes.Add("sg-title");
        BindResource(title, StackPanel.SpacingProperty, "GapReadoutRow");
        grid.Children.Add(title);

        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        BindResource(titleLine, StackPanel.SpacingProperty, "GapSmall");
        title.Children.Add(titleLine);

        var slotText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // StringFormat wraps the number, so SlotNumber 3 shows as 슬롯 3.
        slotText.Bind(TextBlock.TextProperty, new Binding("SlotNumber") { StringFormat = "슬롯 {0}" });
        slotText.Classes.Add("rowTitle");
        titleLine.Children.Add(slotText);

        // Each tag is shown only while its bound flag is true, so both can appear at once or
        // neither.
        titleLine.Children.Add(CreateTag("info", "활성", new Binding("IsActiveSlot")));
        titleLine.Children.Add(CreateTag("warn", "편집됨", new Binding("SetupItem.IsModified")));

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("SetupItem.Name"));
        nameText.Classes.Add("rowName");
        title.Children.Add(nameText);

        // 편집 콤보
        var edit = new ComboBox();
        edit.Classes.Add("sg-edit");
        edit.Bind(ItemsControl.ItemsSourceProperty, new Binding("SetupItem.Choices"));
        edit.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SetupItem.SelectedChoice"));
        edit.HorizontalAlignment = HorizontalAlignment.Stretch;
        BindResource(edit, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(edit, TemplatedControl.PaddingProperty, "PaddingInput");
        grid.Children.Add(edit);

        // 값 태그와 상태
        var detail = new StackPanel();
        detail.Classes.Add("sg-detail");
        BindResource(detail, StackPanel.SpacingProperty, "GapSmall");
        grid.Children.Add(detail);

        var values = new WrapPanel();
        BindResource(values, WrapPanel.ItemSpacingProperty, "GapSmall");
        BindResource(values, WrapPanel.LineSpacingProperty, "GapSmall");
        detail.Children.Add(values);

        // A null key gives a bare tag with only the PWM range text and no key label.
        values.Children.Add(CreateValueTag(null, new Binding("PwmRangeText")));
        values.Children.Add(CreateValueTag("FC 값", new Binding("SetupItem.ValueText")));
        values.Children.Add(CreateValueTag("기본", new Binding("SetupItem.DefaultText")));

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("SetupItem.StatusMessage"));
        status.Classes.Add("status");
        status.BindClass("error", new Binding("SetupItem.HasError"), null);
        // The status line is hidden when the message is null or empty, so it takes no space in the
        // stack.
        status.Bind(Visual.IsVisibleProperty, new Binding("SetupItem.StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        detail.Children.Add(status);

        // 동작 버튼
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Classes.Add("sg-actions");
        BindResource(actions, StackPanel.SpacingProperty, "GapSmall");
        grid.Children.Add(actions);

        var write = CreateActionButton("outline", "IconUpload", "쓰기", new Binding("SetupItem.WriteCommand"));
        // The same IsModified flag drives both the primary look and IsEnabled, so Write is active
        // only for an edited item.
        write.BindClass("primary", new Binding("SetupItem.IsModified"), null);
        write.Bind(InputElement.IsEnabledProperty, new Binding("SetupItem.IsModified"));
        actions.Children.Add(write);

        actions.Children.Add(CreateActionButton("ghost", "IconUndo", "기본값", new Binding("SetupItem.ResetToDefaultCommand")));

        return row;
    }

    /// <summary>
    /// Builds a small bordered label whose style comes from the tag class plus the given kind,
    /// shown or hidden by the given binding.
    /// </summary>
    private static Border CreateTag(string kind, string text, Binding visible)
    {
        var tag = new Border();
        tag.Classes.Add("tag");
        tag.Classes.Add(kind);
        tag.Bind(Visual.IsVisibleProperty, visible);
        tag.Child = new TextBlock { Text = text };
        return tag;
    }

    /// <summary>
    /// With no key, the tag holds the value text alone; with a key, it holds a horizontal line of
    /// the key text (class k) followed by the value text (class v).
    /// </summary>
    private static Border CreateValueTag(string? key, Binding value)
    {
        var tag = new Border();
        tag.Classes.Add("valueTag");

        var valueText = new TextBlock();
        valueText.Classes.Add("v");
        valueText.Bind(TextBlock.TextProperty, value);

        if (key is null)
        {
            tag.Child = valueText;
            return tag;
        }

        var line = new StackPanel { Orientation = Orientation.Horizontal };
        var keyText = new TextBlock { Text = key };
        keyText.Classes.Add("k");
        line.Children.Add(keyText);
        line.Children.Add(valueText);
        tag.Child = line;
        return tag;
    }

    /// <summary>
    /// This is an instance method because it looks up the icon geometry through this control's
    /// resources. The command binding is resolved against the button's DataContext.
    /// </summary>
    private Button CreateActionButton(string style, string iconKey, string text, Binding command)
    {
        var button = new Button();
        button.Classes.Add(style);
        button.Bind(Button.CommandProperty, command);
        BindResource(button, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(button, TemplatedControl.PaddingProperty, "PaddingControl");

        var content = new StackPanel();
        content.Classes.Add("btnContent");

        // FindResource is a one-time lookup, unlike BindResource, so the icon does not follow
        // later resource changes. A missing key or a non-Geometry value leaves Data null through
        // the as cast.
        var icon = new PathIcon { Data = this.FindResource(iconKey) as Geometry };
        icon.Classes.Add("btnIcon");
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text });

        button.Content = content;
        return button;
    }

    /// <summary>
    /// Binds the property to the resource observable for the key, resolved from the target's place
    /// in the tree. The property then updates whenever that resource's value changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
