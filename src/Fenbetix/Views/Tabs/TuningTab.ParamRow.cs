/*
 * Builds in code the row that shows and edits one tuning parameter, bound by name to the
 * properties of whatever item becomes the row's data context. BuildParamRow nests a five-column
 * grid above a range-warning tag and a status line. Each piece takes its size, spacing and brushes
 * from resource keys. Column and StaticResource look those keys up on this control, so a row
 * depends on the tab's resource scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Fenbetix.Core;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>튜닝 탭 — 파라미터 로드 / 편집 / 기본값 되돌리기 / FC 쓰기.</summary>
public partial class TuningTab : UserControl
{
    /// <summary>파라미터 한 줄 템플릿.</summary>
    public IDataTemplate ParamRowTemplate => new FuncDataTemplate<object>((_, _) => BuildParamRow());

    /// <summary>
    /// A fresh control tree is built every time the template runs, so rows share no controls. Every
    /// Binding here has no Source and resolves against the row's data context.
    /// </summary>
    private Control BuildParamRow()
    {
        // The outer Border carries the row styling and padding. Its StackPanel stacks the grid,
        // the warning tag and the status text vertically.
        var row = new Border();
        row.Classes.Add("kvRow");
        BindResource(row, Decorator.PaddingProperty, "PaddingRow");

        var rowStack = new StackPanel();
        row.Child = rowStack;

        var grid = new Grid();
        rowStack.Children.Add(grid);
        BindResource(grid, Layoutable.MinHeightProperty, "HeightRow");
        // The columns are added in the order that the Grid.SetColumn indices 0 to 4 below expect.
        // Reordering these lines would move every cell.
        grid.ColumnDefinitions.Add(Column("WidthTuningColParam"));
        grid.ColumnDefinitions.Add(Column("WidthTuningColFc"));
        grid.ColumnDefinitions.Add(Column("WidthTuningColEdit"));
        grid.ColumnDefinitions.Add(Column("WidthTuningColDefault"));
        grid.ColumnDefinitions.Add(Column("WidthTuningColAction"));

        // 파라미터 이름 / 설명
        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(nameStack);
        Grid.SetColumn(nameStack, 0);
        BindResource(nameStack, StackPanel.SpacingProperty, "GapReadoutRow");
        BindResource(nameStack, Layoutable.MarginProperty, "MarginRightS");

        var nameText = new TextBlock();
        nameStack.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(ToolTip.TipProperty, new Binding("Description"));
        nameText.Classes.Add("paramName");

        var summaryText = new TextBlock();
        nameStack.Children.Add(summaryText);
        // The description is shown twice: here as a single trimmed line, and as a tooltip on both
        // the name and this summary, so the full text stays readable once it is cut off.
        summaryText.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(summaryText, TextBlock.FontSizeProperty, "FontSizeMeta");
        BindResource(summaryText, TextBlock.ForegroundProperty, "TextMutedBrush");
        summaryText.TextTrimming = TextTrimming.CharacterEllipsis;
        summaryText.Bind(ToolTip.TipProperty, new Binding("Description"));

        // FC 현재값
        var fcValueText = new TextBlock();
        grid.Children.Add(fcValueText);
        Grid.SetColumn(fcValueText, 1);
        fcValueText.Bind(TextBlock.TextProperty, new Binding("FcValueText"));
        fcValueText.Classes.Add("mono");
        fcValueText.FontWeight = FontWeight.SemiBold;
        fcValueText.VerticalAlignment = VerticalAlignment.Center;
        // The FC value is right-aligned in a mono font so the digits line up across rows.
        fcValueText.HorizontalAlignment = HorizontalAlignment.Right;
        BindResource(fcValueText, Layoutable.MarginProperty, "MarginRightM");

        // 편집란
        var editBox = new TextBox();
        grid.Children.Add(editBox);
        Grid.SetColumn(editBox, 2);
        editBox.Classes.Add("numEdit");
        // The "modified" class is added while IsModified is true, which lets styles mark edited
        // fields. The TwoWay binding on the next line pushes typed text back into EditText.
        editBox.BindClass("modified", new Binding("IsModified"), null!);
        editBox.Bind(TextBox.TextProperty, new Binding("EditText") { Mode = BindingMode.TwoWay });
        BindResource(editBox, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(editBox, TemplatedControl.PaddingProperty, "PaddingInput");
        editBox.VerticalAlignment = VerticalAlignment.Center;
        BindResource(editBox, Layoutable.MarginProperty, "MarginRightS");

        // 기본값 되돌리기
        var defaultButton = new Button();
        grid.Children.Add(defaultButton);
        Grid.SetColumn(defaultButton, 3);
        defaultButton.Classes.Add("ghost");
        defaultButton.Bind(ContentControl.ContentProperty, new Binding("DefaultText"));
        defaultButton.Bind(Button.CommandProperty, new Binding("ResetToDefaultCommand"));
        // The mono font is applied only when the resource resolves to a FontFamily. Otherwise the
        // button keeps its inherited font.
        if (StaticResource("MonoFontFamily") is FontFamily monoFont)
            defaultButton.FontFamily = monoFont;
        BindResource(defaultButton, TemplatedControl.FontSizeProperty, "FontSizeMeta");
        BindResource(defaultButton, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(defaultButton, TemplatedControl.PaddingProperty, "PaddingInput");
        defaultButton.HorizontalAlignment = HorizontalAlignment.Right;
        defaultButton.VerticalAlignment = VerticalAlignment.Center;
        defaultButton.VerticalContentAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(defaultButton, "클릭하면 편집란을 기본값으로 되돌립니다.");

        // FC 쓰기
        var writeButton = new Button();
        grid.Children.Add(writeButton);
        Grid.SetColumn(writeButton, 4);
        writeButton.Classes.Add("outline");
        // The write button gains the "primary" class while the value is modified. The "!IsWriting"
        // binding path negates IsWriting, so the button is disabled while a write is in progress.
        writeButton.BindClass("primary", new Binding("IsModified"), null!);
        writeButton.Content = "쓰기";
        writeButton.Bind(Button.CommandProperty, new Binding("WriteCommand"));
        writeButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsWriting"));
        BindResource(writeButton, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(writeButton, TemplatedControl.PaddingProperty, "PaddingInput");
        writeButton.HorizontalAlignment = HorizontalAlignment.Center;
        writeButton.VerticalAlignment = VerticalAlignment.Center;

        // 범위 경고
        var warnTag = new Border();
        rowStack.Children.Add(warnTag);
        warnTag.Classes.Add("tag");
        warnTag.Classes.Add("warn");
        warnTag.HorizontalAlignment = HorizontalAlignment.Left;
        BindResource(warnTag, Layoutable.MarginProperty, "MarginInlineNoteA");
        // The tag's visibility follows IsOutOfRange alone. The note text after it is fixed and
        // does not change with the value.
        warnTag.Bind(Visual.IsVisibleProperty, new Binding("IsOutOfRange"));

        var warnStack = new StackPanel { Orientation = Orientation.Horizontal };
        warnTag.Child = warnStack;
        BindResource(warnStack, StackPanel.SpacingProperty, "GapSmall");

        var warnIcon = new PathIcon();
        warnStack.Children.Add(warnIcon);
        // The "as" cast yields null if the key is missing or is not a Geometry, which leaves the
        // icon blank instead of throwing.
        warnIcon.Data = StaticResource("IconWarning") as Geometry;

        var warnValueText = new TextBlock();
        warnStack.Children.Add(warnValueText);
        warnValueText.Bind(TextBlock.TextProperty, new Binding("OutOfRangeText"));

        var warnNoteText = new TextBlock
        {
            Text = "— 기본값의 0.25배 미만이거나 4배를 초과합니다.",
            FontWeight = FontWeight.Normal,
        };
        warnStack.Children.Add(warnNoteText);

        // 상태 메시지
        var statusText = new TextBlock();
        rowStack.Children.Add(statusText);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Classes.Add("status");
        statusText.Classes.Add("error");
        BindResource(statusText, Layoutable.MarginProperty, "MarginInlineNoteB");
        // The IsNotNullOrEmpty converter hides the status line for both null and "", so a cleared
        // message takes up no vertical space.
        statusText.Bind(Visual.IsVisibleProperty, new Binding("StatusText") { Converter = StringConverters.IsNotNullOrEmpty });

        return row;
    }

    /// <summary>
    /// A resource that is not a GridLength, including a missing key, falls back to Auto. That
    /// column then sizes to its content instead of keeping a fixed width.
    /// </summary>
    private ColumnDefinition Column(string widthKey) =>
        new ColumnDefinition { Width = StaticResource(widthKey) is GridLength width ? width : GridLength.Auto };

    /// <summary>
    /// The key is resolved through Avalonia's resource lookup starting at this control. The result
    /// is handed back untyped, so callers check it with "is" or "as".
    /// </summary>
    private object? StaticResource(string key) => this.FindResource(key);
}
