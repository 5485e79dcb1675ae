    /*
     * Builds the telemetry tab's whole visual tree in code: InitializeComponent adds the tab's
     * local styles, then docks a toolbar, a chart card and an empty-state panel to the top of a
     * DockPanel, and lets the scrolling group list fill the space that remains. All live values
     * come from bindings on the inherited DataContext, so the view model must expose the paths
     * named here, such as TelemetryChart, TelemetryGroups and ImuComparison. Sizes, margins and
     * brushes are bound as dynamic resources through BindResource and ResourceSetter. Icons and
     * the mono font are looked up once through FindStaticResource. Styles keyed on the ancestor
     * TabControl classes slim and short change the layout without extra code.
     */
    using System;
    using System.Linq;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Documents;
    using Avalonia.Controls.Presenters;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Styling;
    using Fenbetix.Controls;
    using Fenbetix.ViewModels;

    namespace Fenbetix.Views.Tabs;

    /// <summary>
    /// 텔레메트리 탭. 그룹별 펼침 카드와 값 줄입니다.
    /// </summary>
    public partial class TelemetryTab : UserControl
    {
        /// <summary>
        /// AddStyles runs first so the local rules exist before any child is created. The order of
        /// the Children.Add calls matters. With LastChildFill, the first three children dock to the
        /// top in the order they are added, and the group list, added last, takes the remaining
        /// height. Moving another child to the end would make that child fill the space instead.
        /// </summary>
        private void InitializeComponent()
        {
            AddStyles();

            var page = new DockPanel { LastChildFill = true };
            BindResource(page, Layoutable.MarginProperty, "PaddingPanel");
            page.Children.Add(BuildToolbar());
            page.Children.Add(BuildChartCard());
            page.Children.Add(BuildEmptyState());
            page.Children.Add(BuildGroupList());

            Content = new ScrollViewer { Classes = { "pageScroll" }, Content = page };
        }

        /// <summary>
        /// All rules live in this control's own Styles, so they only affect this tab's subtree.
        /// Rules that start from TabControl.Class("slim") or Class("short") only match when an
        /// ancestor tab control carries that class. They are added after the base rule for the same
        /// element, so their setters take over whenever both rules match.
        /// </summary>
        private void AddStyles()
        {
            // The recording chip reuses the error banner colours. TextElement.ForegroundProperty
            // is inherited, so the "recording" text inside the chip picks up the error foreground
            // without a style of its own.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("recording"))
            {
                Setters =
                {
                    ResourceSetter(Border.BackgroundProperty, "BannerErrorBg"),
                    ResourceSetter(Border.BorderBrushProperty, "BannerErrorFg"),
                    ResourceSetter(TextElement.ForegroundProperty, "BannerErrorFg"),
                }
            });
            // In the normal layout the search box keeps a fixed resource width and sits at the
            // right edge of the toolbar grid.
            Styles.Add(new Style(x => x.OfType<Grid>().Class("reflow").Child().OfType<Border>().Class("searchBox"))
            {
                Setters =
                {
                    ResourceSetter(Layoutable.WidthProperty, "WidthFilterInput"),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right),
                }
            });
            // When an ancestor tab control is slim, the width is reset to NaN (automatic) and the
            // alignment to Stretch, so the search box spans the whole width it is given instead of
            // its fixed width.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("slim").Descendant().OfType<Grid>().Class("reflow").Child().OfType<Border>().Class("searchBox"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, double.NaN),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                }
            });
            // The chart height comes from a resource, and a short ancestor tab control swaps in
            // the smaller HeightTelemetryChartShort through the next rule.
            Styles.Add(new Style(x => x.OfType<LiveChartControl>())
            {
                Setters = { ResourceSetter(Layoutable.HeightProperty, "HeightTelemetryChart") }
            });
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("short").Descendant().OfType<LiveChartControl>())
            {
                Setters = { ResourceSetter(Layoutable.HeightProperty, "HeightTelemetryChartShort") }
            });
            // In the short layout the outer page scrolls when needed and the inner group list
            // scroll is disabled. Only one scroll bar is active, so nested scrolling cannot trap
            // the wheel inside the group list.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("short").Descendant().OfType<ScrollViewer>().Class("pageScroll"))
            {
                Setters = { new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto) }
            });
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("short").Descendant().OfType<ScrollViewer>().Class("innerScroll"))
            {
                Setters = { new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled) }
            });
            // ClipToBounds together with the corner radius keeps the chart drawing inside the
            // rounded well border.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chartWell"))
            {
                Setters =
                {
                    ResourceSetter(Border.BackgroundProperty, "SurfaceBrush"),
                    ResourceSetter(Border.BorderBrushProperty, "PanelBorderBrush"),
                    ResourceSetter(Border.BorderThicknessProperty, "ThicknessHairline"),
                    ResourceSetter(Border.CornerRadiusProperty, "ControlCornerRadius"),
                    new Setter(Visual.ClipToBoundsProperty, true),
                }
            });
            // Only icons with the groupIcon class inside a group expander are sized and tinted, so
            // other PathIcons in the header keep their theme styling.
            Styles.Add(new Style(x => x.OfType<Expander>().Class("group").Descendant().OfType<PathIcon>().Class("groupIcon"))
            {
                Setters =
                {
                    ResourceSetter(Layoutable.WidthProperty, "SizeInlineIcon"),
                    ResourceSetter(Layoutable.HeightProperty, "SizeInlineIcon"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "AccentBrush"),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });
            // The value cells of the IMU table use the same WidthImuCompareColumn resource as the
            // fixed-width column headers built by ColumnHeader, so cells that carry both classes
            // line up under their headers.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("value").Class("imuCell"))
            {
                Setters = { ResourceSetter(Layoutable.MinWidthProperty, "WidthImuCompareColumn") }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("chartToggle"))
            {
                Setters =
                {
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    ResourceSetter(Layoutable.MarginProperty, "MarginLeftS"),
                }
            });
            // A chartToggle button that also carries the charted class gets the success background
            // and accent foreground. This marks a button whose channel is on the chart.
            Styles.Add(new Style(x => x.OfType<Button>().Class("chartToggle").Class("charted"))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "BannerSuccessBg"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "AccentBrush"),
                }
            });
            // This rule targets the template's PART_ContentPresenter while the pointer is over the
            // button. Setting the accent foreground on the presenter part keeps the charted colour
            // on hover, not only on the button's own Foreground property.
            Styles.Add(new Style(x => x.OfType<Button>().Class("chartToggle").Class("charted").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { ResourceSetter(ContentPresenter.ForegroundProperty, "AccentBrush") }
            });
            // All value text inside group expanders gets a shared minimum width, so value columns
            // line up from row to row.
            Styles.Add(new Style(x => x.OfType<Expander>().Class("group").Descendant().OfType<TextBlock>().Class("value"))
            {
                Setters = { ResourceSetter(Layoutable.MinWidthProperty, "WidthValueColumn") }
            });
            // In the wide layout the IMU table has a fixed width in column 0, and the side notes
            // sit in column 1 with a left margin and a capped width.
            Styles.Add(new Style(x => x.OfType<Grid>().Class("imuSplit").Child().OfType<StackPanel>().Class("imuTable"))
            {
                Setters = { ResourceSetter(Layoutable.WidthProperty, "WidthImuCompareTable") }
            });
            Styles.Add(new Style(x => x.OfType<Grid>().Class("imuSplit").Child().OfType<StackPanel>().Class("imuSide"))
            {
                Setters =
                {
                    new Setter(Grid.ColumnProperty, 1),
                    ResourceSetter(Layoutable.MarginProperty, "MarginLeftXL"),
                    ResourceSetter(Layoutable.MaxWidthProperty, "MaxWidthImuCompareNote"),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                }
            });
            // In the slim layout the table switches to automatic width, capped at the normal fixed
            // width, and spans both columns.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("slim").Descendant().OfType<Grid>().Class("imuSplit").Child().OfType<StackPanel>().Class("imuTable"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, double.NaN),
                    ResourceSetter(Layoutable.MaxWidthProperty, "WidthImuCompareTable"),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(Grid.ColumnSpanProperty, 2),
                }
            });
            // The side panel moves to row 1 under the table and spans both columns, with its width
            // cap lifted. This is why the imuSplit grid declares a second Auto row even though the
            // wide layout uses only row 0.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("slim").Descendant().OfType<Grid>().Class("imuSplit").Child().OfType<StackPanel>().Class("imuSide"))
            {
                Setters =
                {
                    new Setter(Grid.ColumnProperty, 0),
                    new Setter(Grid.ColumnSpanProperty, 2),
                    new Setter(Grid.RowProperty, 1),
                    ResourceSetter(Layoutable.MarginProperty, "MarginAboveS"),
                    new Setter(Layoutable.MaxWidthProperty, double.PositiveInfinity),
                }
            });
        }

        /// <summary>
        /// Builds the top toolbar: the recording commands, a chip shown while recording, a one-line
        /// recording summary and the name filter box.
        /// </summary>
        private Control BuildToolbar()
        {
            // The three command buttons bind to commands by path on the DataContext. A null class
            // or null tooltip passed to CommandButton leaves that part unset.
            var commands = new WrapPanel
            {
                Children =
                {
                    new TextBlock { Classes = { "cmdGroupLabel" }, Text = "기록" },
                    CommandButton("기록 시작", "StartTelemetryRecordingCommand", "primary", "FC가 보내는 값을 모두 모읍니다. 저장하지 않은 앞 기록은 버립니다."),
                    CommandButton("기록 멈춤", "StopTelemetryRecordingCommand", "danger", null),
                    CommandButton("CSV로 저장", "SaveTelemetryRecordingCommand", null, "줄 하나가 값 하나입니다: 시작 후 초, UTC 시각, 채널, 값, 단위."),
                }
            };
            BindGaps(commands);

            // The status dot's size and fill are dynamic resources, so it follows theme resource
            // changes along with the chip styling.
            var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
            BindResource(dot, Layoutable.WidthProperty, "SizeStatusDot");
            BindResource(dot, Layoutable.HeightProperty, "SizeStatusDot");
            BindResource(dot, Shape.FillProperty, "BannerErrorFg");

            var chipContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    dot,
                    new TextBlock { Text = "기록 중", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                }
            };
            BindResource(chipContent, StackPanel.SpacingProperty, "GapSmall");

            var chip = new Border { Classes = { "chip", "recording" }, Child = chipContent };
            // The chip is shown only while IsTelemetryRecording is true.
            chip.Bind(Visual.IsVisibleProperty, new Binding("IsTelemetryRecording"));

            // NoWrap with CharacterEllipsis keeps the summary on one line, and a long summary ends
            // in an ellipsis instead of growing the toolbar.
            var summary = new TextBlock
            {
                Classes = { "hint" },
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            summary.Bind(TextBlock.TextProperty, new Binding("TelemetryRecordingText"));
            // The mono font is looked up once here. If the resource is missing or is not a
            // FontFamily, the summary keeps the inherited font.
            if (FindStaticResource("MonoFontFamily") is FontFamily mono)
            {
                summary.FontFamily = mono;
            }

            var main = new WrapPanel
            {
                Classes = { "rf-main" },
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border { Classes = { "cmdGroup" }, Child = commands },
                    chip,
                    summary,
                }
            };
            BindGaps(main);

            // If the IconSearch resource is missing or is not a Geometry, Data is null and the
            // icon draws nothing.
            var searchIcon = new PathIcon { Classes = { "inlineIcon" }, Data = FindStaticResource("IconSearch") as Geometry };
            BindResource(searchIcon, Layoutable.MarginProperty, "MarginRightS");

            var filter = new TextBox { Classes = { "bare" }, Watermark = "이름·채널 거르기" };
            Grid.SetColumn(filter, 1);
            // The TwoWay binding sends every edit back to TelemetryFilter. The automation name and
            // id give UI automation and screen readers a stable handle on the box.
            filter.Bind(TextBox.TextProperty, new Binding("TelemetryFilter") { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(filter, "텔레메트리 이름 거르기");
            AutomationProperties.SetAutomationId(filter, "Telemetry.Filter");
            BindResource(filter, TemplatedControl.PaddingProperty, "PaddingInput");

            // The search box is a Grid with an Auto icon column and a star text column. This is
            // why the filter above is placed in column 1.
            var search = new Border
            {
                Classes = { "searchBox", "rf-side" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children = { searchIcon, filter },
                }
            };

            // The inner grid carries the reflow class and the outer Border carries searchBox,
            // which the AddStyles rules use to pick between fixed and stretched search box widths.
            var toolbar = new Border
            {
                Classes = { "toolbar" },
                Child = new Grid
                {
                    Classes = { "reflow" },
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    RowDefinitions = new RowDefinitions("Auto,Auto"),
                    Children = { main, search },
                }
            };
            DockPanel.SetDock(toolbar, Dock.Top);
            BindResource(toolbar, Layoutable.MarginProperty, "MarginBelowM");
            return toolbar;
        }

        /// <summary>
        /// The chart card's visibility is bound to TelemetryChart.HasSeries, so the whole card,
        /// header included, disappears when no channel is charted and comes back when one is added.
        /// </summary>
        private Control BuildChartCard()
        {
            var badge = new Border
            {
                Classes = { "iconBadge" },
                VerticalAlignment = VerticalAlignment.Top,
                Child = new PathIcon { Data = FindStaticResource("IconNavTelemetry") as Geometry },
            };

            var title = new TextBlock { Text = "그래프", Classes = { "section" }, VerticalAlignment = VerticalAlignment.Center };
            BindResource(title, Layoutable.MarginProperty, "MarginRightS");

            // The legend lists one chip per charted series, built by CreateChartSeriesItem inside
            // a wrapping panel.
            var series = new ItemsControl
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel>(CreateChartSeriesPanel),
                ItemTemplate = new FuncDataTemplate<TelemetryChartSeriesViewModel>((item, _) => CreateChartSeriesItem(item)),
            };
            series.Bind(ItemsControl.ItemsSourceProperty, new Binding("TelemetryChart.Series"));

            // The time-window combo box lists the numeric options and writes the user's choice
            // back to SelectedTimeWindow through a TwoWay binding. Each option shows as whole
            // seconds through CreateChartWindowItem.
            var window = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemTemplate = new FuncDataTemplate<double>((item, _) => CreateChartWindowItem(item)),
            };
            window.Bind(ItemsControl.ItemsSourceProperty, new Binding("TelemetryChart.TimeWindowOptions"));
            window.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("TelemetryChart.SelectedTimeWindow") { Mode = BindingMode.TwoWay });
            BindResource(window, Layoutable.MinHeightProperty, "HeightControl");
            BindResource(window, TemplatedControl.PaddingProperty, "PaddingInput");
            ToolTip.SetTip(window, "그래프에 보일 최근 시간");

            var clear = CommandButton("모두 빼기", "TelemetryChart.ClearSeriesCommand", null, null);
            clear.VerticalAlignment = VerticalAlignment.Center;

            // The header items wrap as a group in star column 1, beside the Auto-sized icon badge
            // in column 0, so a narrow card pushes the window selector and the clear button onto
            // another line.
            var headerItems = new WrapPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    title,
                    series,
                    new Border { Classes = { "vsep" } },
                    window,
                    clear,
                }
            };
            Grid.SetColumn(headerItems, 1);
            BindGaps(headerItems);

            var header = new Grid
            {
                Classes = { "cardHeader" },
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { badge, headerItems },
            };
            DockPanel.SetDock(header, Dock.Top);

            var warningText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(warningText, 1);
            warningText.Bind(TextBlock.TextProperty, new Binding("TelemetryChart.Notice"));
            BindResource(warningText, TextBlock.FontSizeProperty, "FontSizeCaption");

            var warning = new Border
            {
                Classes = { "banner", "warn" },
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new PathIcon { Classes = { "bannerIcon" }, Data = FindStaticResource("IconStatusWarn") as Geometry },
                        warningText,
                    }
                }
            };
            DockPanel.SetDock(warning, Dock.Top);
            BindResource(warning, Layoutable.MarginProperty, "MarginBelowS");
            // The warning banner shows only when Notice is neither null nor empty. For example, ""
            // hides it and any text shows it above the chart.
            warning.Bind(Visual.IsVisibleProperty, new Binding("TelemetryChart.Notice") { Converter = StringConverters.IsNotNullOrEmpty });

            var chart = new LiveChartControl { HorizontalAlignment = HorizontalAlignment.Stretch };
            chart.Bind(LiveChartControl.ViewModelProperty, new Binding("TelemetryChart"));
            // The chart also binds to HasSeries separately from the card, so the chart control
            // itself is hidden whenever there is no series to draw.
            chart.Bind(Visual.IsVisibleProperty, new Binding("TelemetryChart.HasSeries"));

            var card = new Border
            {
                Classes = { "card" },
                Child = new DockPanel
                {
                    Children =
                    {
                        header,
                        warning,
                        new Border { Classes = { "chartWell" }, Child = chart },
                    }
                }
            };
            DockPanel.SetDock(card, Dock.Top);
            BindResource(card, Layoutable.MarginProperty, "MarginBelowM");
            card.Bind(Visual.IsVisibleProperty, new Binding("TelemetryChart.HasSeries"));
            return card;
        }

        /// <summary>
        /// Empty-state panel shown until the first telemetry value arrives.
        /// </summary>
        private Control BuildEmptyState()
        {
            var empty = new Border
            {
                Classes = { "emptyState" },
                Child = new StackPanel
                {
                    Classes = { "emptyState" },
                    Children =
                    {
                        new PathIcon { Data = FindStaticResource("IconPulse") as Geometry },
                        new TextBlock { Text = "받은 계측값이 없습니다", Classes = { "subsection" } },
                        new TextBlock { Text = "연결하면 FC가 보내는 값이 그룹별로 자동으로 나타납니다.", Classes = { "hint" } },
                        new TextBlock { Text = "값 줄 끝의 그래프 기호 단추를 누르면 그 값의 최근 변화를 그래프로 봅니다.", Classes = { "hint" } },
                    }
                }
            };
            DockPanel.SetDock(empty, Dock.Top);
            // The "!" binding negates Telemetry.Count as a boolean. A count of 0 becomes true, so
            // the panel shows. A count of 3 becomes false, so it hides.
            empty.Bind(Visual.IsVisibleProperty, new Binding("!Telemetry.Count"));
            return empty;
        }

        /// <summary>
        /// The group list is the DockPanel's last child, so it fills the remaining height. Its own
        /// ScrollViewer is the one that the short layout disables.
        /// </summary>
        private Control BuildGroupList()
        {
            // Each TelemetryGroupViewModel becomes an expander card built by CreateGroupItem.
            var groups = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildTelemetryCardsPanel),
                ItemTemplate = new FuncDataTemplate<TelemetryGroupViewModel>((item, _) => CreateGroupItem(item)),
            };
            groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("TelemetryGroups"));

            // The IMU comparison card always comes before the telemetry groups inside the same
            // scrolling stack.
            return new ScrollViewer
            {
                Classes = { "innerScroll" },
                Content = new StackPanel
                {
                    Children =
                    {
                        BuildImuCard(),
                        groups,
                    }
                }
            };
        }

        /// <summary>
        /// The legend chips wrap onto new lines and use the same small gap both between items and
        /// between lines.
        /// </summary>
        private static Panel CreateChartSeriesPanel()
        {
            var panel = new WrapPanel { Orientation = Orientation.Horizontal };
            BindGaps(panel);
            return panel;
        }

        // 그래프에 올린 채널 칩: 색 견본, 이름, 빼기 단추.
        private static Control CreateChartSeriesItem(TelemetryChartSeriesViewModel item)
        {
            // Every binding here resolves against the item DataContext that the ItemsControl gives
            // each chip, which is the series view model. The item parameter itself is not read.
            var swatch = new Rectangle { VerticalAlignment = VerticalAlignment.Center };
            swatch.Bind(Shape.FillProperty, new Binding("Brush"));
            BindResource(swatch, Layoutable.WidthProperty, "SizeLegendSwatch");
            BindResource(swatch, Layoutable.HeightProperty, "SizeLegendSwatch");
            BindResource(swatch, Rectangle.RadiusXProperty, "RadiusLegendSwatch");
            BindResource(swatch, Rectangle.RadiusYProperty, "RadiusLegendSwatch");

            var name = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            var remove = new Button { Content = "빼기", VerticalAlignment = VerticalAlignment.Center };
            // The chip's own DataContext is the series, so the remove command is found on the
            // nearest ItemsControl ancestor. That ancestor is the legend list, and its DataContext
            // is the tab's view model. The "." parameter passes the series view model itself to
            // RemoveSeriesCommand.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.TelemetryChart.RemoveSeriesCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            remove.Bind(Button.CommandParameterProperty, new Binding("."));
            BindResource(remove, TemplatedControl.PaddingProperty, "PaddingChip");
            BindResource(remove, TemplatedControl.FontSizeProperty, "FontSizeCaption");
            ToolTip.SetTip(remove, "이 채널을 그래프에서 뺍니다.");

            var content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, name, remove } };
            BindResource(content, StackPanel.SpacingProperty, "GapSmall");
            return new Border { Classes = { "chip" }, Child = content };
        }

        /// <summary>
        /// Formats one time-window option. The "0" format shows whole seconds, so 30 renders as "최근
        /// 30초" and 12.4 as "최근 12초".
        /// </summary>
        private static Control CreateChartWindowItem(double item)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(".") { StringFormat = "최근 {0:0}초" });
            return text;
        }

        // 그룹 하나: 펼침 카드 머리(아이콘, 이름, 줄 수)와 값 줄 목록.
        private Control CreateGroupItem(TelemetryGroupViewModel item)
        {
            // The header row shows the icon, the group title and a count pill bound to Rows.Count,
            // so the pill updates when rows are added or removed.
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            BindResource(header, StackPanel.SpacingProperty, "GapMedium");
            header.Children.Add(new PathIcon { Classes = { "groupIcon" }, Data = FindStaticResource("IconPulse") as Geometry });

            var title = new TextBlock { Classes = { "subsection" }, VerticalAlignment = VerticalAlignment.Center };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            var countText = new TextBlock();
            countText.Bind(TextBlock.TextProperty, new Binding("Rows.Count"));
            header.Children.Add(new Border { Classes = { "countPill" }, Child = countText });

            // Each row view model is drawn by BuildEntryRow. Its DataContext supplies the values,
            // so the item argument is ignored here.
            var rows = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<TelemetryRowViewModel>((_, _) => BuildEntryRow()),
            };
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

            var expander = new Expander
            {
                Classes = { "group", "cardExpander" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Header = header,
                Content = rows,
            };
            // IsExpanded is TwoWay, so opening or closing a card is stored on the group view
            // model. The group's IsVisible decides whether the card appears at all.
            expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
            expander.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            BindResource(expander, TemplatedControl.PaddingProperty, "PaddingRow");
            return expander;
        }

        /// <summary>
        /// The IMU comparison card is shown only when ImuComparison.HasData is true. The units
        /// label takes the star column, and IMU0, IMU1 and the difference take the three Auto
        /// columns that follow.
        /// </summary>
        private Control BuildImuCard()
        {
            var headerText = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "IMU 비교", Classes = { "section" } },
                    new TextBlock { Text = "IMU0 U401(보정 적용) · IMU1 U404(보정 전) · 차이 = IMU0 − IMU1", Classes = { "cardSubtitle" } },
                }
            };
            Grid.SetColumn(headerText, 1);

            var header = new Grid
            {
                Classes = { "cardHeader" },
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new Border { Classes = { "iconBadge" }, Child = new PathIcon { Data = FindStaticResource("IconChip") as Geometry } },
                    headerText,
                }
            };

            var units = new TextBlock { Text = "m/s² · °/s · °C", Classes = { "meta" }, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(units, 0);

            // The IMU1 and difference headers hide together when HasImu1 is false, which leaves
            // only the IMU0 column.
            var imu1Header = ColumnHeader("IMU1", 2);
            imu1Header.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasImu1"));
            var diffHeader = ColumnHeader("차이", 3);
            diffHeader.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasImu1"));

            var rows = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<ImuComparisonRowViewModel>((_, _) => BuildImuCompareRow()),
            };
            rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("ImuComparison.Rows"));

            var table = new StackPanel
            {
                Classes = { "imuTable" },
                Children =
                {
                    new Grid
                    {
                        // Column 0 is star-sized, so the units label absorbs extra width and trims
                        // with an ellipsis. The fixed-width value columns stay aligned at the
                        // right.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                        Children = { units, ColumnHeader("IMU0", 1), imu1Header, diffHeader },
                    },
                    rows,
                }
            };
            BindResource(table, StackPanel.SpacingProperty, "GapSmall");

            // The rate tag shows a label and a value pair. The loss tag shows the lost-sample
            // count and turns on its warn class while the bound warning flag is true.
            var imu0Rate = RateTag("IMU0", "ImuComparison.SamplingText", "IMU0 센서 자체 샘플링 주파수(IMU_SHZ). 제어 루프 주파수(CTRL_HZ)는 기본 정보 탭 시스템 카드에 있습니다.");
            var imu0Lost = LossTag("ImuComparison.IsLostWarning", "ImuComparison.LostText", "부팅 뒤 놓친 IMU0 샘플 누적 수(IMU_LOST). 직전 값보다 늘면 경고색이고, 더 늘지 않으면 풀립니다.");
            var imu1Rate = RateTag("IMU1", "ImuComparison.Imu1SamplingText", "IMU1 센서 자체 샘플링 주파수(IMU1_SHZ, xfc01만).");
            // Both IMU1 tags depend on HasImu1Sampling, not on HasImu1, so a board can show IMU1
            // values without the IMU1 rate and loss tags.
            imu1Rate.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasImu1Sampling"));
            var imu1Lost = LossTag("ImuComparison.IsImu1LostWarning", "ImuComparison.Imu1LostText", "부팅 뒤 놓친 IMU1 샘플 누적 수(IMU1_LOST). 직전 값보다 늘면 경고색이고, 더 늘지 않으면 풀립니다.");
            imu1Lost.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasImu1Sampling"));

            var tags = new WrapPanel { Children = { imu0Rate, imu0Lost, imu1Rate, imu1Lost } };
            BindGaps(tags);

            var secondImuNote = new TextBlock
            {
                Classes = { "hint" },
                Text = "IMU1은 오프셋 보정을 적용하지 않은 값입니다. 가속도 수십 mG(약 0.1~0.5 m/s²), 자이로 약 1 °/s 차이는 정상입니다. IMU0 온도는 IMU_TEMP 값이라 차이를 내지 않습니다.",
            };
            // The two notes bind to HasImu1 and to its negation, so exactly one of them is visible
            // at any time.
            secondImuNote.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasImu1"));

            var singleImuNote = new TextBlock
            {
                Classes = { "hint" },
                Text = "둘째 IMU(SCALED_IMU2)가 오지 않습니다 — IMU가 하나인 보드(Dock)이거나 이전 펌웨어입니다.",
            };
            singleImuNote.Bind(Visual.IsVisibleProperty, new Binding("!ImuComparison.HasImu1"));

            var side = new StackPanel { Classes = { "imuSide" }, Children = { tags, secondImuNote, singleImuNote } };
            BindResource(side, StackPanel.SpacingProperty, "GapSmall");

            // Table and side panel both start at row 0. The AddStyles rules move the side panel to
            // column 1 for wide layouts, or to row 1 across both columns for slim ones.
            var split = new Grid
            {
                Classes = { "imuSplit" },
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Children = { table, side },
            };

            var content = new StackPanel { Children = { header, split } };
            BindResource(content, StackPanel.SpacingProperty, "GapSmall");

            var card = new Border { Classes = { "card" }, Child = content };
            BindResource(card, Layoutable.MarginProperty, "MarginBelowM");
            card.Bind(Visual.IsVisibleProperty, new Binding("ImuComparison.HasData"));
            return card;
        }

        /// <summary>
        /// Right-aligned header with the shared WidthImuCompareColumn width, placed in the given
        /// grid column of the IMU table header.
        /// </summary>
        private static TextBlock ColumnHeader(string text, int column)
        {
            var header = new TextBlock { Text = text, Classes = { "meta" }, TextAlignment = TextAlignment.Right };
            Grid.SetColumn(header, column);
            BindResource(header, Layoutable.WidthProperty, "WidthImuCompareColumn");
            return header;
        }

        /// <summary>
        /// Builds a key-and-value tag. The label is fixed text, and the value is bound to valuePath
        /// on the current DataContext.
        /// </summary>
        private static Border RateTag(string label, string valuePath, string tip)
        {
            var value = new TextBlock { Classes = { "v" } };
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));

            var pair = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Classes = { "k" }, Text = label },
                    value,
                }
            };
            BindResource(pair, StackPanel.SpacingProperty, "GapSmall");

            var tag = new Border { Classes = { "valueTag" }, Child = pair };
            ToolTip.SetTip(tag, tip);
            return tag;
        }

        /// <summary>
        /// The "손실 {0}" format puts the bound count after the label. BindClass adds the warn class
        /// while warnPath is true and removes it when warnPath turns false.
        /// </summary>
        private static Border LossTag(string warnPath, string lostPath, string tip)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(lostPath) { StringFormat = "손실 {0}" });

            var tag = new Border { Classes = { "tag" }, Child = text };
            tag.BindClass("warn", new Binding(warnPath), null);
            ToolTip.SetTip(tag, tip);
            return tag;
        }

        /// <summary>
        /// Builds a command button. A null cssClass or null tip is skipped, so no empty class or
        /// empty tooltip is attached.
        /// </summary>
        private static Button CommandButton(string content, string commandPath, string? cssClass, string? tip)
        {
            var button = new Button { Content = content };
            if (cssClass != null)
            {
                button.Classes.Add(cssClass);
            }
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            BindResource(button, Layoutable.MinHeightProperty, "HeightControl");
            BindResource(button, TemplatedControl.PaddingProperty, "PaddingControl");
            if (tip != null)
            {
                ToolTip.SetTip(button, tip);
            }
            return button;
        }

        /// <summary>
        /// The same GapSmall resource is used between items and between wrapped lines, so spacing
        /// is even in both directions.
        /// </summary>
        private static void BindGaps(WrapPanel panel)
        {
            BindResource(panel, WrapPanel.ItemSpacingProperty, "GapSmall");
            BindResource(panel, WrapPanel.LineSpacingProperty, "GapSmall");
        }

        /// <summary>
        /// Binds through DynamicResourceExtension rather than reading the value once, so the
        /// property follows later resource changes such as a theme switch. A key that is never
        /// found leaves the property at its default.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Style version of BindResource: the setter's value stays a dynamic resource reference and
        /// is resolved for each element that the style matches.
        /// </summary>
        private static Setter ResourceSetter(AvaloniaProperty property, string key)
        {
            return new Setter(property, new DynamicResourceExtension(key));
        }

        /// <summary>
        /// Looks the key up in this control's resource scope first, then in the application's
        /// resources. It returns null when neither has the key or there is no current application.
        /// The value is read once and is not tracked, unlike BindResource.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
            {
                return value;
            }
            return Application.Current?.FindResource(key);
        }
    }
