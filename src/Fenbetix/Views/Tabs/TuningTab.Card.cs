/*
 * Builds one tuning parameter card in code: a header with an icon, title and status text and a
 * write-all button, then a five-column table head, then a list with one row per parameter. Every
 * binding is by property name on the card's DataContext (Title, StatusMessage, HasError,
 * WriteAllCommand, IsBusy, Items). Shared spacing, margins and column widths come from resources
 * through BindResource and ResourceWidth. Each row comes from BuildParamRow.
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
using Fenbetix.ViewModels.Tuning;

namespace Fenbetix.Views.Tabs;

/// <summary>
/// 튜닝 탭 - 파라미터 카드 기반 튜닝.
/// </summary>
public partial class TuningTab : UserControl
{
    /// <summary>
    /// Loads the XAML part of the control; cards are built separately by BuildCard.
    /// </summary>
    public TuningTab()
        => InitializeComponent();

    /// <summary>
    /// 파라미터 카드 한 장: 제목/상태, 일괄 쓰기 버튼, 표 머리, 파라미터 행 목록.
    /// </summary>
    private Control BuildCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        BindResource(card, Layoutable.MarginProperty, "MarginBelowM");

        var body = new StackPanel();
        card.Child = body;
        BindResource(body, StackPanel.SpacingProperty, "GapSmall");

        // 카드 머리: 아이콘 / 제목·상태 / 일괄 쓰기
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        body.Children.Add(header);

        var badge = new Border();
        header.Children.Add(badge);
        badge.Classes.Add("iconBadge");
        // If the resource is missing or is not a Geometry, the cast yields null and the badge
        // shows an empty icon.
        badge.Child = new PathIcon { Data = this.FindResource("IconNavTuning") as Geometry };

        var titlePanel = new StackPanel();
        header.Children.Add(titlePanel);
        // Column 1 is the star column, so the title takes the remaining width while the badge
        // (column 0 by default) and the button keep their natural size.
        Grid.SetColumn(titlePanel, 1);
        titlePanel.Classes.Add("cardTitle");

        var title = new TextBlock();
        titlePanel.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("section");

        var status = new TextBlock();
        titlePanel.Children.Add(status);
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        status.Classes.Add("status");
        // Adds the "error" style class only while HasError is true, so the same text block shows
        // normal and error states.
        status.BindClass("error", new Binding("HasError"), null!);
        // Hides the status line when the message is null or empty, so the header leaves no blank
        // line.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var writeAll = new Button();
        header.Children.Add(writeAll);
        Grid.SetColumn(writeAll, 2);
        writeAll.Classes.Add("outline");
        writeAll.Bind(Button.CommandProperty, new Binding("WriteAllCommand"));
        // The "!" prefix negates IsBusy, so the button is disabled while the view model reports
        // busy work.
        writeAll.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        writeAll.VerticalAlignment = VerticalAlignment.Top;
        BindResource(writeAll, Layoutable.MinHeightProperty, "HeightControl");
        BindResource(writeAll, TemplatedControl.PaddingProperty, "PaddingControl");
        ToolTip.SetTip(writeAll, "이 카드에 있는 모든 파라미터 편집값을 FC에 일괄 전송합니다.");

        var writeAllContent = new StackPanel();
        writeAll.Content = writeAllContent;
        writeAllContent.Classes.Add("btnContent");

        var uploadIcon = new PathIcon();
        writeAllContent.Children.Add(uploadIcon);
        uploadIcon.Classes.Add("btnIcon");
        uploadIcon.Data = this.FindResource("IconUpload") as Geometry;

        writeAllContent.Children.Add(new TextBlock { Text = "이 카드 모두 쓰기" });

        // 표 머리
        var tableHead = new Border();
        body.Children.Add(tableHead);
        tableHead.Classes.Add("tableHead");

        var headGrid = new Grid();
        tableHead.Child = headGrid;
        // The five widths are added in the same order as the label column indices 0 to 4 used
        // below; reordering one without the other misaligns the headers.
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = ResourceWidth("WidthTuningColParam") });
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = ResourceWidth("WidthTuningColFc") });
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = ResourceWidth("WidthTuningColEdit") });
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = ResourceWidth("WidthTuningColDefault") });
        headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = ResourceWidth("WidthTuningColAction") });

        AddHeadLabel(headGrid, 0, "파라미터 / 설명", null);
        var fcLabel = AddHeadLabel(headGrid, 1, "FC 값", HorizontalAlignment.Right);
        BindResource(fcLabel, Layoutable.MarginProperty, "MarginRightM");
        AddHeadLabel(headGrid, 2, "편집", HorizontalAlignment.Center);
        AddHeadLabel(headGrid, 3, "기본값", HorizontalAlignment.Right);
        AddHeadLabel(headGrid, 4, "동작", HorizontalAlignment.Center);

        // 파라미터 행
        var rows = new ItemsControl();
        body.Children.Add(rows);
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // The template ignores its arguments and builds a fresh row for each TuningItemViewModel.
        // The item reaches the row as its DataContext through the ItemsControl container.
        rows.ItemTemplate = new FuncDataTemplate<TuningItemViewModel>((_, _) => BuildParamRow());

        return card;
    }

    /// <summary>
    /// Places a styled header label in the given column. A null alignment leaves the style's
    /// alignment unchanged.
    /// </summary>
    private static TextBlock AddHeadLabel(Grid grid, int column, string text, HorizontalAlignment? alignment)
    {
        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, column);
        label.Text = text;
        label.Classes.Add("groupLabel");
        if (alignment is { } horizontal)
            label.HorizontalAlignment = horizontal;
        return label;
    }

    /// <summary>
    /// Accepts a width resource in either form: a GridLength is used as is, and a double such as
    /// 120 becomes a 120-pixel column. A missing key or any other type falls back to Auto.
    /// </summary>
    private GridLength ResourceWidth(string key)
        => this.FindResource(key) switch
        {
            GridLength width => width,
            double pixels => new GridLength(pixels),
            _ => GridLength.Auto
        };
}
