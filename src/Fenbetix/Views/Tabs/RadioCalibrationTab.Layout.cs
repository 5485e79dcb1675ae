/*
 * Builds the radio calibration tab's whole visual tree in code, taking sizes, spacing, brushes and
 * icon geometry from theme resources and binding every changing value by path to the DataContext.
 * BuildLayout puts the warning, link-error and flash-save banners and the calibration card at the
 * top of a DockPanel, a sensor grid at the bottom and a two-card content grid in the space left
 * between them, then wraps it all in one page ScrollViewer. Which banners, buttons and sections
 * appear at a time depends only on boolean bindings, so the view-model state drives the
 * calibration steps shown. Small static factories apply style classes and resource keys the same
 * way each time. WithResource and WithBinding wrap Avalonia's Bind so that resource lookups and
 * data bindings stay live.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Fenbetix.ViewModels.Radio;

namespace Fenbetix.Views.Tabs;

public partial class RadioCalibrationTab : UserControl
{
    /// <summary>
    /// Assigns Content at the end, so each call throws away any tree built by an earlier call.
    /// </summary>
    private void BuildLayout()
    {
        // FontSize is an inherited property, so every descendant TextBlock uses the body size
        // unless it binds its own, as the caption-sized hints do.
        WithResource(this, TemplatedControl.FontSizeProperty, "FontSizeBody");

        var root = new DockPanel();
        WithResource(root, MarginProperty, "PaddingPanel");

        // Banner order here is the on-screen order. Each banner hides itself through its own
        // IsVisible binding, and the StackPanel gives no space to hidden children.
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        WithResource(header, StackPanel.SpacingProperty, "GapSmall");
        header.Children.Add(BuildParamsWarningBanner());
        header.Children.Add(BuildRcLinkErrorBanner());
        header.Children.Add(BuildFlashSaveBanner());
        header.Children.Add(BuildCalibrationCard());
        root.Children.Add(header);

        // DockPanel docks children in the order they are added and stretches the last child over
        // the rest. The bottom sensor grid must be added before the content grid, or the content
        // grid would fill the space and the sensors would not dock at the bottom.
        var sensors = BuildSensorCalibrationGrid();
        DockPanel.SetDock(sensors, Dock.Bottom);
        root.Children.Add(sensors);
        root.Children.Add(BuildContentGrid());

        // The whole page scrolls as one unit. The channel and side cards also each have their own
        // inner ScrollViewer.
        var scroll = new ScrollViewer { Content = root };
        scroll.Classes.Add("pageScroll");
        Content = scroll;
    }

    private Control BuildParamsWarningBanner()
    {
        var banner = new Border();
        banner.Classes.AddRange(new[] { "banner", "warn" });
        // A leading "!" in an Avalonia binding path negates the bound boolean, so this banner
        // shows only while HasParameters is false.
        WithBinding(banner, IsVisibleProperty, "!HasParameters");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = CreateIcon("IconWarning", "bannerIcon");
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        WithBinding(text, TextBlock.TextProperty, "NoParametersNotice");
        grid.Children.Add(text);

        var readButton = new Button { Content = "파라미터 탭에서 읽기" };
        Grid.SetColumn(readButton, 2);
        // The path goes through the DataContext's Owner property, so the command comes from that
        // object rather than from this tab's own view model.
        WithBinding(readButton, Button.CommandProperty, "Owner.ReadParametersCommand");
        WithResource(readButton, MinHeightProperty, "HeightControl");
        WithResource(readButton, PaddingProperty, "PaddingControl");
        WithResource(readButton, MarginProperty, "MarginLeftM");
        grid.Children.Add(readButton);

        banner.Child = grid;
        return banner;
    }

    private Control BuildRcLinkErrorBanner()
    {
        var banner = new Border();
        banner.Classes.AddRange(new[] { "banner", "error" });
        WithBinding(banner, IsVisibleProperty, "IsNoSignalNoticeVisible");

        // Column 0 holds the icon at its natural width and column 1 takes the rest of the width
        // for the message line.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var icon = CreateIcon("IconWarning", "bannerIcon");
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        // A WrapPanel lets the caption hint drop below the status text when the banner is narrow,
        // instead of clipping it.
        var line = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(line, 1);
        WithResource(line, WrapPanel.ItemSpacingProperty, "GapMedium");

        var status = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        WithBinding(status, TextBlock.TextProperty, "NoSignalNoticeText");
        line.Children.Add(status);

        var hint = new TextBlock
        {
            Text = "— 수신기 전원 및 RC 링크 상태를 확인하세요.",
            VerticalAlignment = VerticalAlignment.Center
        };
        WithResource(hint, TextBlock.FontSizeProperty, "FontSizeCaption");
        line.Children.Add(hint);

        grid.Children.Add(line);
        banner.Child = grid;
        return banner;
    }

    private Control BuildFlashSaveBanner()
    {
        // There are two nested visibility gates. The outer Panel follows Owner.HasUnsavedFlash and
        // the inner Border follows HasSavedParameters, so the banner appears only when both are
        // true, without needing a multi-binding.
        var host = new Panel();
        WithBinding(host, IsVisibleProperty, "Owner.HasUnsavedFlash");

        var banner = new Border();
        banner.Classes.AddRange(new[] { "banner", "info" });
        WithBinding(banner, IsVisibleProperty, "HasSavedParameters");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // No column is set, so the icon stays in column 0.
        grid.Children.Add(CreateIcon("IconSave", "bannerIcon"));

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(texts, 1);
        WithResource(texts, StackPanel.SpacingProperty, "GapSmall");
        texts.Children.Add(CreateText("플래시 저장 필요", "bannerTitle"));
        var detail = new TextBlock { Text = "FC 메모리에 값이 쓰여졌습니다. 플래시에 저장해야 FC 재부팅 후에도 유지됩니다." };
        WithResource(detail, TextBlock.FontSizeProperty, "FontSizeCaption");
        texts.Children.Add(detail);
        grid.Children.Add(texts);

        var saveButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(saveButton, 2);
        saveButton.Classes.Add("secondary");
        WithBinding(saveButton, Button.CommandProperty, "Owner.SaveUnsavedToFlashCommand");
        WithResource(saveButton, MinHeightProperty, "HeightControl");
        WithResource(saveButton, PaddingProperty, "PaddingControl");
        WithResource(saveButton, MarginProperty, "MarginLeftM");
        saveButton.Content = CreateButtonContent("IconSave", "플래시에 저장");
        grid.Children.Add(saveButton);

        banner.Child = grid;
        host.Children.Add(banner);
        return host;
    }

    private Control BuildCalibrationCard()
    {
        var card = new Border();
        card.Classes.Add("card");

        var body = new StackPanel();
        WithResource(body, StackPanel.SpacingProperty, "GapMedium");

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        top.Children.Add(CreateIconBadge("IconRemote"));

        var column = new StackPanel();
        Grid.SetColumn(column, 1);
        WithResource(column, StackPanel.SpacingProperty, "GapSmall");

        // Actions wrap onto more lines when the card is narrow, with separate gaps between items
        // and between lines.
        var actions = new WrapPanel();
        WithResource(actions, WrapPanel.ItemSpacingProperty, "GapLarge");
        WithResource(actions, WrapPanel.LineSpacingProperty, "GapSmall");

        var title = new TextBlock { Text = "라디오 보정", VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("section");
        WithResource(title, MarginProperty, "MarginRightXL");
        actions.Children.Add(title);

        // CreateActionButton binds Command and IsVisible. The start button also binds IsEnabled to
        // CanStart, and its tooltip shows CannotStartReason to explain why it is blocked.
        var startButton = CreateActionButton("primary", "StartCalibrationCommand", "!IsCalibrating",
            CreateButtonContent("IconPlay", "라디오 보정 시작"));
        WithBinding(startButton, IsEnabledProperty, "CanStart");
        WithBinding(startButton, ToolTip.TipProperty, "CannotStartReason");
        actions.Children.Add(startButton);

        // Each step button is visible only in its own step. Capture center shows in the center
        // step and finish shows in the move step, so only the action for the current step can be
        // pressed.
        actions.Children.Add(CreateActionButton("primary", "CaptureCenterCommand", "IsStepCenter",
            "중립 기록 (CaptureCenter)"));

        actions.Children.Add(CreateActionButton("primary", "FinishCalibrationCommand", "IsStepMove",
            "보정 끝내기"));

        // Visible once a result exists, and disabled while IsSaving is true.
        var saveButton = CreateActionButton("primary", "SaveCalibrationCommand", "HasResult",
            CreateButtonContent("IconUpload", "보정값 저장"));
        WithBinding(saveButton, IsEnabledProperty, "!IsSaving");
        actions.Children.Add(saveButton);

        // The same CancelCalibrationCommand backs two buttons. This one shows while calibrating,
        // the next one shows while a result is displayed, and each has its own caption.
        actions.Children.Add(CreateActionButton("neutral", "CancelCalibrationCommand", "IsCalibrating",
            "취소"));

        actions.Children.Add(CreateActionButton("neutral", "CancelCalibrationCommand", "HasResult",
            "결과 닫기"));

        // Recalibrate reuses StartCalibrationCommand and the same CanStart and tooltip bindings as
        // the start button. It shows only next to a result, while the start button hides whenever
        // IsCalibrating is true.
        var recalibrateButton = CreateActionButton("neutral", "StartCalibrationCommand", "HasResult",
            CreateButtonContent("IconRefresh", "다시 보정"));
        WithBinding(recalibrateButton, IsEnabledProperty, "CanStart");
        WithBinding(recalibrateButton, ToolTip.TipProperty, "CannotStartReason");
        actions.Children.Add(recalibrateButton);

        column.Children.Add(actions);

        var status = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        WithBinding(status, TextBlock.TextProperty, "StatusMessage");
        WithResource(status, TextBlock.ForegroundProperty, "BannerInfoFg");
        column.Children.Add(status);

        // Shown whenever CanStart is false. It repeats the CannotStartReason text inline, so the
        // reason can be read without hovering over a tooltip.
        var blockedTag = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        blockedTag.Classes.AddRange(new[] { "tag", "warn" });
        WithBinding(blockedTag, IsVisibleProperty, "!CanStart");
        var tagGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var tagIcon = CreateIcon("IconInfo");
        WithResource(tagIcon, MarginProperty, "MarginRightS");
        tagGrid.Children.Add(tagIcon);
        var tagText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(tagText, 1);
        WithBinding(tagText, TextBlock.TextProperty, "CannotStartReason");
        tagGrid.Children.Add(tagText);
        blockedTag.Child = tagGrid;
        column.Children.Add(blockedTag);

        top.Children.Add(column);
        body.Children.Add(top);

        // Visible for the whole calibration run. It shows InstructionMessage, which is what the
        // user should do in the current step.
        var stepBanner = new Border();
        stepBanner.Classes.AddRange(new[] { "banner", "info" });
        WithBinding(stepBanner, IsVisibleProperty, "IsCalibrating");
        var stepGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        stepGrid.Children.Add(CreateIcon("IconInfo", "bannerIcon"));
        var stepText = new TextBlock();
        Grid.SetColumn(stepText, 1);
        WithBinding(stepText, TextBlock.TextProperty, "InstructionMessage");
        WithResource(stepText, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        stepGrid.Children.Add(stepText);
        stepBanner.Child = stepGrid;
        body.Children.Add(stepBanner);

        var messageBanner = new Border();
        messageBanner.Classes.AddRange(new[] { "banner", "neutral" });
        // StringConverters.IsNotNullOrEmpty turns the message into a boolean, so the banner
        // collapses when there is no feedback text.
        WithBinding(messageBanner, IsVisibleProperty, "SaveFeedbackMessage", StringConverters.IsNotNullOrEmpty);
        var message = new TextBlock();
        WithBinding(message, TextBlock.TextProperty, "SaveFeedbackMessage");
        WithResource(message, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        WithResource(message, TextBlock.FontSizeProperty, "FontSizeCaption");
        messageBanner.Child = message;
        body.Children.Add(messageBanner);

        card.Child = body;
        return card;
    }

    private Control BuildContentGrid()
    {
        // Neither card sets a row, so both sit in row 0. The channels card keeps column 0, and
        // BuildSideCard puts itself in column 1.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("*,*")
        };
        grid.Classes.Add("reflow");
        WithResource(grid, MarginProperty, "MarginAboveS");

        grid.Children.Add(BuildChannelsCard());
        grid.Children.Add(BuildSideCard());
        return grid;
    }

    private Control BuildChannelsCard()
    {
        var card = new Border();
        card.Classes.AddRange(new[] { "card", "rf-main" });
        WithResource(card, MarginProperty, "MarginRightS");

        var dock = new DockPanel();

        var header = CreateCardHeader("IconBars", CreateText("16채널 실시간 PWM (800 ~ 2200 µs, 저장된 눈금 표시)", "section"));
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        // The item template ignores its item argument. Each row it builds gets the channel view
        // model as its DataContext from the ItemsControl container, so the row's path bindings
        // resolve against that channel.
        var channels = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildSpacedPanel),
            ItemTemplate = new FuncDataTemplate<RadioChannelItemViewModel>((_, _) => BuildCalibrationRow())
        };
        WithBinding(channels, ItemsControl.ItemsSourceProperty, "Channels");
        // Makes this ItemsControl a shared-size scope, so Grid columns with the same
        // SharedSizeGroup name line up across all channel rows.
        Grid.SetIsSharedSizeScope(channels, true);
        dock.Children.Add(CreateInnerScroll(channels));

        card.Child = dock;
        return card;
    }

    private Control BuildSideCard()
    {
        var card = new Border();
        card.Classes.AddRange(new[] { "card", "rf-side" });
        Grid.SetColumn(card, 1);

        var body = new StackPanel();
        WithResource(body, StackPanel.SpacingProperty, "GapMedium");

        var reverseSection = new StackPanel();
        WithResource(reverseSection, StackPanel.SpacingProperty, "GapSmall");
        reverseSection.Children.Add(CreateCardHeader("IconSwap",
            CreateText("채널 역방향 설정 (RC1~8 REVERSED)", "section"),
            CreateText("체크 시 해당 채널을 반전(1)으로 FC에 즉시 기록합니다.", "cardSubtitle")));
        // This list binds the same Channels collection as the channels card. The template receives
        // each item, so every toggle can read the item's properties directly.
        var reverseList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RadioChannelItemViewModel>((item, _) => CreateReverseToggleView(item))
        };
        WithBinding(reverseList, ItemsControl.ItemsSourceProperty, "Channels");
        Grid.SetIsSharedSizeScope(reverseList, true);
        reverseSection.Children.Add(reverseList);
        body.Children.Add(reverseSection);

        var divider = new Border();
        divider.Classes.Add("cardDivider");
        body.Children.Add(divider);

        body.Children.Add(BuildResultSection());
        body.Children.Add(BuildHelpSection());

        // Disabling horizontal scrolling gives the side content a fixed width, so long help lines
        // wrap instead of running out sideways.
        card.Child = CreateInnerScroll(body);
        return card;
    }

    private Control BuildResultSection()
    {
        var section = new StackPanel();
        WithResource(section, StackPanel.SpacingProperty, "GapSmall");
        // Shown only while HasResult is true. BuildHelpSection uses the opposite binding, so
        // exactly one of the two sections is visible at any time.
        WithBinding(section, IsVisibleProperty, "HasResult");

        section.Children.Add(CreateCardHeader("IconSuccess", CreateText("보정 측정 결과 (RC1~8)", "section")));

        // This column spec must match the one in CreateResultRowView, and both give the verdict
        // column the WidthValueColumn width, so header labels stay over their values.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("1.2*,*,*,*,*,Auto") };
        WithResource(columns, Panel.BackgroundProperty, "SurfaceAlt2Brush");
        WithResource(columns, MinHeightProperty, "HeightRow");
        columns.Children.Add(CreateGroupLabel("채널", 0));
        columns.Children.Add(CreateGroupLabel("최소(MIN)", 1));
        columns.Children.Add(CreateGroupLabel("중립(TRIM)", 2));
        columns.Children.Add(CreateGroupLabel("최대(MAX)", 3));
        columns.Children.Add(CreateGroupLabel("현재 FC값", 4));
        var verdict = CreateGroupLabel("판정", 5);
        WithResource(verdict, WidthProperty, "WidthValueColumn");
        columns.Children.Add(verdict);
        section.Children.Add(columns);

        // Rows are built from the values each row object holds at creation time and are not bound.
        // A changed value appears only when the CalibrationResults collection itself changes and
        // the row is rebuilt.
        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<RadioCalibrationResultRowViewModel>((row, _) => CreateResultRowView(row))
        };
        WithBinding(rows, ItemsControl.ItemsSourceProperty, "CalibrationResults");
        section.Children.Add(rows);

        return section;
    }

    private Control BuildHelpSection()
    {
        var section = new StackPanel();
        WithResource(section, StackPanel.SpacingProperty, "GapMedium");
        WithBinding(section, IsVisibleProperty, "!HasResult");

        // Each group is a tightly spaced stack, while the section spaces the groups further apart
        // using GapMedium.
        var purpose = CreateSmallStack();
        purpose.Children.Add(CreateText("라디오 보정 목적", "subsection"));
        purpose.Children.Add(CreateText("조종기의 각 스틱과 스위치의 최소, 중립, 최대 PWM을 측정하여 FC의 RCn_MIN/TRIM/MAX 파라미터에 기록합니다.", wrap: true));
        purpose.Children.Add(CreateText("※ FC 펌웨어(40ad722 이상)는 기록된 보정값을 비행 제어 및 모드 전환에 직접 반영합니다.", "hint"));
        section.Children.Add(purpose);

        var steps = CreateSmallStack();
        steps.Children.Add(CreateText("보정 진행 절차", "subsection"));
        steps.Children.Add(CreateText("1. [라디오 보정 시작]을 클릭합니다 (시동 상태에서는 시작 불가).", wrap: true));
        steps.Children.Add(CreateText("2. 스로틀을 최저로 내리고, 나머지 스틱(롤/피치/요)과 스위치를 중앙 위치에 둔 뒤 [중립 기록]을 누릅니다.", wrap: true));
        steps.Children.Add(CreateText("3. 모든 스틱을 상하좌우 끝까지 여러 번 움직이고, 스위치를 끝까지 전환하여 최소/최대 동작 범위를 관측합니다.", wrap: true));
        steps.Children.Add(CreateText("4. [보정 끝내기]를 누르면 RC1~8의 관측 결과와 유효성을 확인합니다.", wrap: true));
        steps.Children.Add(CreateText("5. [보정값 저장]을 클릭하여 FC에 기록한 뒤, 상단에 나타나는 [플래시에 저장]을 눌러 재부팅 후에도 유지되도록 합니다.", wrap: true));
        section.Children.Add(steps);

        var safeguards = CreateSmallStack();
        safeguards.Children.Add(CreateText("펌웨어 안전장치 안내", "subsection"));
        safeguards.Children.Add(CreateText("• MAX ≤ MIN + 100 이면 FC가 해당 채널 보정을 무시하고 기본값(1000/2000)을 사용합니다.", "hint"));
        safeguards.Children.Add(CreateText("• 중립(TRIM)이 최소~최대 범위를 벗어나면 FC는 중간값을 기본 중립으로 사용합니다.", "hint"));
        safeguards.Children.Add(CreateText("• 채널 9~16은 보정 파라미터가 없으며 1000/1500/2000 고정으로 표시됩니다.", "hint"));
        section.Children.Add(safeguards);

        return section;
    }

    private static Control CreateReverseToggleView(RadioChannelItemViewModel item)
    {
        // RCn_REVERSED는 RC1~8에만 있다.
        var toggle = new CheckBox { IsVisible = item.HasCalibration };
        WithBinding(toggle, ContentControl.ContentProperty, "Name");
        WithBinding(toggle, ToggleButton.IsCheckedProperty, "IsReversed");
        // The box is disabled while IsReversedBusy is true. The Click handler below uses
        // SetCurrentValue, which changes IsChecked without removing its binding, so later
        // IsReversed changes still reach the box.
        WithBinding(toggle, IsEnabledProperty, "!IsReversedBusy");
        // 시동 중 거절처럼 쓰는 도중에 되돌린 값은 바인딩이 받지 못하므로 누른 뒤 다시 맞춘다.
        toggle.Click += (_, _) => toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, item.IsReversed);
        return toggle;
    }

    private static Control CreateResultRowView(RadioCalibrationResultRowViewModel row)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.2*,*,*,*,*,Auto") };
        WithResource(grid, MinHeightProperty, "HeightRow");
        // Six cells fill the six columns in order. The FC column stacks min, trim and max on three
        // lines, so FcMinText "1100", FcTrimText "1500" and FcMaxText "1900" appear as one cell
        // reading 1100, 1500 and 1900 top to bottom.
        string[] cells = { row.Name, row.ObservedMinText, row.ObservedTrimText, row.ObservedMaxText, $"{row.FcMinText}\n{row.FcTrimText}\n{row.FcMaxText}", row.StatusText };
        for (int column = 0; column < cells.Length; column++)
        {
            // Every cell wraps and is centred vertically, so the three-line FC cell sets the row
            // height and the other cells sit in its middle.
            var cell = CreateText(cells[column], "meta", wrap: true);
            cell.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }
        // The loop adds only the cells, in column order, so the last child is always the
        // StatusText cell in column 5.
        var verdict = (TextBlock)grid.Children[^1];
        // Brush.Parse throws if StatusColorText is not a colour string it can parse, such as a hex
        // value or a named colour, and the exception then escapes the template.
        verdict.Foreground = Brush.Parse(row.StatusColorText);
        WithResource(verdict, WidthProperty, "WidthValueColumn");
        return grid;
    }

    private static StackPanel CreateSmallStack()
    {
        var stack = new StackPanel();
        WithResource(stack, StackPanel.SpacingProperty, "GapSmall");
        return stack;
    }

    private static ScrollViewer CreateInnerScroll(Control content)
    {
        // Vertical scrolling appears only when the content is taller than the space available.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content
        };
        scroll.Classes.Add("innerScroll");
        return scroll;
    }

    /// <summary>
    /// Puts the icon badge in column 0 and stacks every given text line, title first, in column 1.
    /// With no lines the title stack stays empty.
    /// </summary>
    private static Grid CreateCardHeader(string iconKey, params TextBlock[] titleLines)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        header.Classes.Add("cardHeader");
        header.Children.Add(CreateIconBadge(iconKey));

        var title = new StackPanel();
        Grid.SetColumn(title, 1);
        title.Classes.Add("cardTitle");
        foreach (var line in titleLines)
            title.Children.Add(line);
        header.Children.Add(title);
        return header;
    }

    private static Border CreateIconBadge(string iconKey)
    {
        var badge = new Border { Child = CreateIcon(iconKey) };
        badge.Classes.Add("iconBadge");
        return badge;
    }

    /// <summary>
    /// cssClass is an Avalonia style class, such as "primary" or "neutral", and it selects the
    /// button's look. Both paths are binding paths resolved against the DataContext and may use
    /// "!".
    /// </summary>
    private static Button CreateActionButton(string cssClass, string commandPath, string visiblePath, object content)
    {
        var button = new Button { Content = content };
        button.Classes.Add(cssClass);
        WithBinding(button, Button.CommandProperty, commandPath);
        WithBinding(button, IsVisibleProperty, visiblePath);
        WithResource(button, MinHeightProperty, "HeightControl");
        WithResource(button, PaddingProperty, "PaddingControl");
        return button;
    }

    /// <summary>
    /// The "btnContent" class on the StackPanel is expected to lay the icon and label out side by
    /// side.
    /// </summary>
    private static StackPanel CreateButtonContent(string iconKey, string text)
    {
        var content = new StackPanel();
        content.Classes.Add("btnContent");
        content.Children.Add(CreateIcon(iconKey, "btnIcon"));
        content.Children.Add(new TextBlock { Text = text });
        return content;
    }

    /// <summary>
    /// Uses the control padding resource as a margin, so header labels indent the same way as
    /// padded controls.
    /// </summary>
    private static TextBlock CreateGroupLabel(string text, int column)
    {
        var label = new TextBlock { Text = text };
        Grid.SetColumn(label, column);
        label.Classes.Add("groupLabel");
        WithResource(label, MarginProperty, "PaddingControl");
        return label;
    }

    private static TextBlock CreateText(string text, string? cssClass = null, bool wrap = false)
    {
        var block = new TextBlock { Text = text };
        // A null class adds nothing, and the block keeps the default text style.
        if (cssClass != null)
            block.Classes.Add(cssClass);
        if (wrap)
            block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// The classes array may be empty, and then the icon gets no style classes. The key names the
    /// geometry resource used as the icon's Data.
    /// </summary>
    private static PathIcon CreateIcon(string key, params string[] classes)
    {
        var icon = new PathIcon();
        icon.Classes.AddRange(classes);
        WithResource(icon, PathIcon.DataProperty, key);
        return icon;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the control upward through its ancestors and the
    /// application. It emits again when the control is attached to the tree or the resource
    /// changes, so controls built before attachment and theme switches both receive values.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// The path is resolved against the control's DataContext, and that DataContext is inherited
    /// unless a template item sets its own. A null converter leaves the bound value unchanged.
    /// </summary>
    private static T WithBinding<T>(T control, AvaloniaProperty property, string path, IValueConverter? converter = null) where T : Control
    {
        control.Bind(property, new Binding(path) { Converter = converter });
        return control;
    }
}
