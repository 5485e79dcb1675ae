/*
 * Builds the whole tuning tab in code instead of markup. InitializeComponent registers local
 * styles, then nests a header (two conditional banners and a title card) above a body that puts a
 * scrolling list of tuning cards beside a live chart card. Displayed values, visibility and
 * commands come from bindings to the inherited DataContext; paths starting with Owner reach
 * commands and flags on the object exposed by its Owner property. Spacing, sizes, padding and icon
 * geometry are all bound by resource key through BindResource, so they follow resource changes.
 * The "reflow" class plus rf-main and rf-side marks each two-part grid whose layout the styles
 * control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Fenbetix.Controls;
using Fenbetix.ViewModels.Tuning;

namespace Fenbetix.Views.Tabs;

/// <summary>
/// 튜닝 탭 view.
/// </summary>
public partial class TuningTab : UserControl
{
    /// <summary>
    /// Styles are added to this control's Styles before the content is built, so they cover every
    /// descendant created below, including the title card grid and the body grid, which both carry
    /// the reflow class.
    /// </summary>
    private void InitializeComponent()
    {
        BindResource(this, FontSizeProperty, "FontSizeBody");

        var tableHead = new Style(x => x.OfType<Border>().Class("tableHead"));
        tableHead.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")));
        tableHead.Setters.Add(new Setter(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusSmall")));
        tableHead.Setters.Add(new Setter(Border.PaddingProperty, new DynamicResourceExtension("PaddingRow")));
        Styles.Add(tableHead);

        // 넓은 화면: reflow 격자의 본 칸과 곁 칸은 두 행에 걸쳐 나란히 둔다.
        var reflowMain = new Style(x => x.OfType<Grid>().Class("reflow").Child().Class("rf-main"));
        reflowMain.Setters.Add(new Setter(Grid.RowSpanProperty, 2));
        Styles.Add(reflowMain);
        var reflowSide = new Style(x => x.OfType<Grid>().Class("reflow").Child().Class("rf-side"));
        reflowSide.Setters.Add(new Setter(Grid.ColumnProperty, 1));
        reflowSide.Setters.Add(new Setter(Grid.RowSpanProperty, 2));
        Styles.Add(reflowSide);

        // 페이지는 창 높이에 맞추고 카드 목록이 안에서 스크롤된다.
        var pageFit = new Style(x => x.OfType<ScrollViewer>().Class("pageScroll"));
        pageFit.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled));
        Styles.Add(pageFit);

        var page = new DockPanel();
        BindResource(page, MarginProperty, "PaddingPanel");
        page.Children.Add(CreateHeader());
        page.Children.Add(CreateBody());

        var pageScroll = new ScrollViewer { Content = page };
        pageScroll.Classes.Add("pageScroll");
        Content = pageScroll;

        NameScope.SetNameScope(this, new NameScope());
    }

    /// <summary>
    /// The catch has no filter, logging or rethrow, so any exception from base.Render is discarded
    /// and the only visible symptom is whatever failed to draw.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        // 알 수 없는 예외가 발생해도 렌더를 계속 진행(그래프 멈춤 방지)
        try { base.Render(context); }
        catch { }
    }

    private Control CreateHeader()
    {
        // Docked to the top, the header keeps its natural height; the body is added after it and,
        // as the last child of the DockPanel, takes the remaining space.
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, StackPanel.SpacingProperty, "GapSmall");

        // Child order is the vertical order; a banner whose IsVisible binding is false takes no
        // layout space.
        header.Children.Add(CreateNotLoadedBanner());
        header.Children.Add(CreateWarningBanner());
        header.Children.Add(CreateTitleCard());
        return header;
    }

    private static Control CreateNotLoadedBanner()
    {
        var banner = new Border();
        banner.Classes.Add("banner");
        banner.Classes.Add("warn");
        // The leading "!" negates the bound value, so this banner shows only while HasParameters
        // is false.
        banner.Bind(IsVisibleProperty, new Binding("!HasParameters"));

        // Icon and button keep their natural widths in the Auto columns, and the message text
        // takes all space between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        banner.Child = grid;

        var icon = CreateIcon("IconWarning", "bannerIcon");
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("NoParametersNotice"));
        grid.Children.Add(text);

        var read = new Button { Content = "파라미터 탭에서 읽기" };
        Grid.SetColumn(read, 2);
        // The command is resolved through the Owner property of the data context, not on the tab's
        // own view model.
        read.Bind(Button.CommandProperty, new Binding("Owner.ReadParametersCommand"));
        ApplyControlSize(read);
        BindResource(read, MarginProperty, "MarginLeftM");
        grid.Children.Add(read);

        return banner;
    }

    private static Control CreateWarningBanner()
    {
        var banner = new Border();
        banner.Classes.Add("banner");
        banner.Classes.Add("warn");
        // Unlike the banner above, this one has no action button, only an icon and the
        // ArmedWriteNotice text.
        banner.Bind(IsVisibleProperty, new Binding("HasArmedWriteNotice"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        banner.Child = grid;

        grid.Children.Add(CreateIcon("IconWarning", "bannerIcon"));

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("ArmedWriteNotice"));
        text.Classes.Add("bannerTitle");
        grid.Children.Add(text);

        return banner;
    }

    private static Control CreateTitleCard()
    {
        var card = new Border();
        card.Classes.Add("card");

        // Two Auto rows give the reflow styles room to span both parts across rows 0 and 1.
        var reflow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        reflow.Classes.Add("reflow");
        card.Child = reflow;

        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        main.Classes.Add("rf-main");
        reflow.Children.Add(main);

        main.Children.Add(CreateIconBadge("IconNavTuning"));

        var title = new StackPanel();
        Grid.SetColumn(title, 1);
        title.Classes.Add("cardTitle");
        main.Children.Add(title);

        var section = new TextBlock { Text = "튜닝" };
        section.Classes.Add("section");
        title.Children.Add(section);

        var tag = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        // The tag and the flash-save button bind the same Owner.HasUnsavedFlash flag, so they
        // appear and disappear together.
        tag.Bind(IsVisibleProperty, new Binding("Owner.HasUnsavedFlash"));
        tag.Classes.Add("tag");
        tag.Classes.Add("warn");
        title.Children.Add(tag);

        var tagGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        tag.Child = tagGrid;

        // A null class name makes CreateIcon skip adding a class, so this icon uses only its
        // default style.
        var tagIcon = CreateIcon("IconWarning", null);
        BindResource(tagIcon, MarginProperty, "MarginRightS");
        tagGrid.Children.Add(tagIcon);

        var tagText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(tagText, 1);
        tagText.Bind(TextBlock.TextProperty, new Binding("SaveToFlashNotice"));
        tagGrid.Children.Add(tagText);

        var side = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        side.Classes.Add("rf-side");
        BindResource(side, WrapPanel.ItemSpacingProperty, "GapMedium");
        BindResource(side, WrapPanel.LineSpacingProperty, "GapSmall");
        reflow.Children.Add(side);

        var link = new CheckBox
        {
            Content = "롤·피치 같이 바꾸기",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // IsChecked on a ToggleButton binds two-way by default, so toggling writes
        // IsRollPitchLinked back to the view model.
        link.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRollPitchLinked"));
        ToolTip.SetTip(link, "체크하면 롤 각속도/각도 편집 시 피치에도 동일한 값이 자동으로 복사됩니다.");
        side.Children.Add(link);

        var save = new Button { Content = CreateButtonContent("IconSave", "플래시 저장") };
        save.Bind(IsVisibleProperty, new Binding("Owner.HasUnsavedFlash"));
        save.Classes.Add("secondary");
        save.Bind(Button.CommandProperty, new Binding("Owner.SaveUnsavedToFlashCommand"));
        ApplyControlSize(save);
        ToolTip.SetTip(save, "파라미터를 FC 비휘발성 플래시에 영구 저장합니다. 재부팅 후에도 유지하려면 반드시 저장해야 합니다.");
        side.Children.Add(save);

        var reload = new Button { Content = CreateButtonContent("IconRefresh", "다시 읽기") };
        reload.Bind(Button.CommandProperty, new Binding("ReloadAllCommand"));
        ApplyControlSize(reload);
        ToolTip.SetTip(reload, "FC로부터 읽어온 최신 파라미터 값으로 화면을 다시 동기화합니다.");
        side.Children.Add(reload);

        return card;
    }

    private Control CreateBody()
    {
        // Two star rows let the reflow styles span both children over the full height; cards go to
        // column 0, whose Auto width follows the card list width, and the chart card to column 1.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("*,*"),
        };
        body.Classes.Add("reflow");
        BindResource(body, MarginProperty, "MarginAboveS");

        // These styles live on the body grid, so they match only controls inside the body.
        var cardsWidth = new Style(x => x.OfType<ScrollViewer>().Class("tuningCards"));
        cardsWidth.Setters.Add(new Setter(WidthProperty, new DynamicResourceExtension("WidthTuningCardList")));
        body.Styles.Add(cardsWidth);

        var chartHeight = new Style(x => x.OfType<LiveChartControl>());
        chartHeight.Setters.Add(new Setter(MinHeightProperty, new DynamicResourceExtension("MinHeightLiveChart")));
        body.Styles.Add(chartHeight);

        // Matches only when some ancestor TabControl has the slim class; added after cardsWidth,
        // it wins where both match, with NaN returning the width to automatic and enabling
        // horizontal scrolling instead of a fixed width.
        var slimCards = new Style(x => x.OfType<TabControl>().Class("slim").Descendant().OfType<ScrollViewer>().Class("tuningCards"));
        slimCards.Setters.Add(new Setter(WidthProperty, double.NaN));
        slimCards.Setters.Add(new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto));
        body.Styles.Add(slimCards);

        // Both template arguments are ignored: BuildCard creates a fresh control per
        // TuningCardViewModel item, and that item becomes the control's DataContext.
        var cards = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TuningCardViewModel>((_, _) => BuildCard()),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("AllCards"));

        // This inner ScrollViewer is where the card list scrolls, since the page-level
        // ScrollViewer has vertical scrolling disabled.
        var cardsScroll = new ScrollViewer { Content = cards };
        cardsScroll.Classes.Add("tuningCards");
        cardsScroll.Classes.Add("rf-main");
        cardsScroll.Classes.Add("innerScroll");
        body.Children.Add(cardsScroll);

        body.Children.Add(CreateChartCard());
        return body;
    }

    /// <summary>
    /// A DockPanel stacks the toolbar at the top and the channel list at the bottom; the chart card
    /// is added last so it fills the space between them.
    /// </summary>
    private Control CreateChartCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        card.Classes.Add("rf-side");

        var dock = new DockPanel();
        card.Child = dock;

        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        BindResource(top, StackPanel.SpacingProperty, "GapSmall");
        BindResource(top, MarginProperty, "MarginBelowS");
        dock.Children.Add(top);

        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        top.Children.Add(titleGrid);
        titleGrid.Children.Add(CreateIconBadge("IconNavTelemetry"));

        var title = new StackPanel();
        Grid.SetColumn(title, 1);
        title.Classes.Add("cardTitle");
        titleGrid.Children.Add(title);

        var section = new TextBlock { Text = "실시간 그래프" };
        section.Classes.Add("section");
        title.Children.Add(section);

        var tools = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        BindResource(tools, WrapPanel.ItemSpacingProperty, "GapMedium");
        BindResource(tools, WrapPanel.LineSpacingProperty, "GapSmall");
        top.Children.Add(tools);

        var presetGroup = new Border();
        presetGroup.Classes.Add("cmdGroup");
        tools.Children.Add(presetGroup);

        var presets = new StackPanel { Orientation = Orientation.Horizontal };
        BindResource(presets, StackPanel.SpacingProperty, "GapSmall");
        presetGroup.Child = presets;

        var presetLabel = new TextBlock { Text = "프리셋" };
        presetLabel.Classes.Add("cmdGroupLabel");
        presets.Children.Add(presetLabel);

        // Each preset binds its command by path name, so a misspelled path only leaves the button
        // without a command rather than failing to compile.
        presets.Children.Add(CreatePresetButton("자세", "ApplyPresetAttitudeCommand",
            "자세 채널(att.roll, att.pitch, att.yaw)만 선택합니다."));
        presets.Children.Add(CreatePresetButton("자이로", "ApplyPresetGyroCommand",
            "자이로 채널(imu.gyro_x, imu.gyro_y, imu.gyro_z)만 선택합니다."));
        presets.Children.Add(CreatePresetButton("진동", "ApplyPresetVibrationCommand",
            "진동 채널(vibe.x, vibe.y, vibe.z)만 선택합니다."));

        var window = new StackPanel { Orientation = Orientation.Horizontal };
        BindResource(window, StackPanel.SpacingProperty, "GapSmall");
        tools.Children.Add(window);

        var windowLabel = new TextBlock { Text = "시간 창" };
        windowLabel.Classes.Add("groupLabel");
        window.Children.Add(windowLabel);

        // SecondsTemplate formats each option, and the two-way binding pushes the chosen item to
        // SelectedTimeWindow as well as reading it.
        var windowCombo = new ComboBox
        {
            ItemTemplate = SecondsTemplate,
        };
        windowCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TimeWindowOptions"));
        windowCombo.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedTimeWindow") { Mode = BindingMode.TwoWay });
        BindResource(windowCombo, MinHeightProperty, "HeightControl");
        BindResource(windowCombo, TemplatedControl.PaddingProperty, "PaddingInput");
        window.Children.Add(windowCombo);

        var pause = new CheckBox
        {
            Content = "일시정지",
            VerticalAlignment = VerticalAlignment.Center,
        };
        pause.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPaused"));
        ToolTip.SetTip(pause, "그래프 화면 갱신을 일시정지하여 파형을 정지된 상태로 관찰합니다.");
        tools.Children.Add(pause);

        var clear = new Button { Content = "지우기" };
        clear.Classes.Add("danger");
        clear.Bind(Button.CommandProperty, new Binding("ClearChartCommand"));
        ApplyControlSize(clear);
        ToolTip.SetTip(clear, "그래프 버퍼의 모든 데이터를 비웁니다.");
        tools.Children.Add(clear);

        var channelsCard = new Border();
        // Although docked to the bottom, this card is added before the chart card so that the
        // chart, as last child, takes the remaining middle area.
        DockPanel.SetDock(channelsCard, Dock.Bottom);
        channelsCard.Classes.Add("card");
        channelsCard.Classes.Add("inset");
        BindResource(channelsCard, Border.PaddingProperty, "PaddingRow");
        BindResource(channelsCard, MarginProperty, "MarginAboveS");
        dock.Children.Add(channelsCard);

        var channelsPanel = new StackPanel();
        BindResource(channelsPanel, StackPanel.SpacingProperty, "GapSmall");
        channelsCard.Child = channelsPanel;

        var channelsLabel = new TextBlock
        {
            Text = "채널 선택 (FC가 보내는 값이 자동으로 추가됩니다)",
            TextWrapping = TextWrapping.Wrap,
        };
        channelsLabel.Classes.Add("groupLabel");
        channelsPanel.Children.Add(channelsLabel);

        var vibeNote = new TextBlock
        {
            Text = "※ vibe.*: 단위 rad/s (자이로 진동 지표, 원시−필터)",
            TextWrapping = TextWrapping.Wrap,
        };
        vibeNote.Classes.Add("meta");
        vibeNote.Classes.Add("warn");
        channelsPanel.Children.Add(vibeNote);

        // Items come from AvailableChannels and are laid out by WrapItemsPanel, each drawn with
        // SeriesToggleTemplate.
        var channels = new ItemsControl
        {
            ItemsPanel = WrapItemsPanel,
            ItemTemplate = SeriesToggleTemplate,
        };
        channels.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableChannels"));

        var channelsScroll = new ScrollViewer { Content = channels };
        // MaxHeight from HeightChannelList caps the growing channel list, so further channels
        // scroll instead of shrinking the chart.
        BindResource(channelsScroll, MaxHeightProperty, "HeightChannelList");
        channelsPanel.Children.Add(channelsScroll);

        var chartCard = new Border();
        chartCard.Classes.Add("card");
        chartCard.Classes.Add("inset");
        BindResource(chartCard, Border.PaddingProperty, "PaddingCommandGroup");
        dock.Children.Add(chartCard);

        var chart = new LiveChartControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // A Binding with no path binds to the DataContext itself, so the chart receives the same
        // view model object as the tab.
        chart.Bind(LiveChartControl.ViewModelProperty, new Binding());
        chartCard.Child = chart;

        return card;
    }

    /// <summary>
    /// Shared by all three presets: ghost styling, standard control size, the command bound by path
    /// and the tooltip text.
    /// </summary>
    private static Button CreatePresetButton(string content, string commandPath, string tip)
    {
        var button = new Button { Content = content };
        button.Classes.Add("ghost");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ApplyControlSize(button);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The btnContent and btnIcon classes are left to the styles for the icon and label
    /// arrangement.
    /// </summary>
    private static Control CreateButtonContent(string iconKey, string text)
    {
        var content = new StackPanel();
        content.Classes.Add("btnContent");
        content.Children.Add(CreateIcon(iconKey, "btnIcon"));
        content.Children.Add(new TextBlock { Text = text });
        return content;
    }

    private static Control CreateIconBadge(string iconKey)
    {
        var badge = new Border { Child = CreateIcon(iconKey, null) };
        badge.Classes.Add("iconBadge");
        return badge;
    }

    /// <summary>
    /// Icon geometry is bound by resource key rather than looked up once, so a changed resource
    /// redraws the icon.
    /// </summary>
    private static PathIcon CreateIcon(string resourceKey, string? className)
    {
        var icon = new PathIcon();
        if (className != null)
            icon.Classes.Add(className);
        BindResource(icon, PathIcon.DataProperty, resourceKey);
        return icon;
    }

    /// <summary>
    /// Uses the same HeightControl key as the time window ComboBox, which binds it directly, so
    /// buttons and the combo share one minimum height.
    /// </summary>
    private static void ApplyControlSize(TemplatedControl control)
    {
        BindResource(control, MinHeightProperty, "HeightControl");
        BindResource(control, TemplatedControl.PaddingProperty, "PaddingControl");
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and pushes a new
    /// value when it changes, which allows binding before the control has been attached to its
    /// parent.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
