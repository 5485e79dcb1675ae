/*
 * Builds the sensor calibration row of the calibration tab in code: a two-column grid with the
 * compass card left and the IMU card right. Each card binds its DataContext to a path under Owner,
 * so every binding path inside the card resolves against that calibration view model rather than
 * the tab's own context. Small helpers create command buttons bound by path, wrapping text blocks
 * bound to a property, and banners whose visibility follows a bound value, taking sizes and
 * spacing from named resources through WithResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Fenbetix.Controls;

namespace Fenbetix.Views.Tabs;

/// <summary>보정 탭의 나침반·IMU 보정 카드. 각 카드는 MainViewModel의 자기 뷰모델을 DataContext로 쓴다.</summary>
public partial class RadioCalibrationTab
{
    private Control BuildSensorCalibrationGrid()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        WithResource(grid, MarginProperty, "MarginAboveS");

        var compass = BuildCompassCard();
        // Only the compass card gets a right margin, making the gap between the columns without
        // padding the outer edge.
        WithResource(compass, MarginProperty, "MarginRightS");
        grid.Children.Add(compass);

        var imu = BuildImuCard();
        // The compass card stays in the default column 0; only the IMU card needs an explicit
        // column.
        Grid.SetColumn(imu, 1);
        grid.Children.Add(imu);
        return grid;
    }

    private static Control BuildCompassCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        WithBinding(card, DataContextProperty, "Owner.CompassCalibration");

        var body = CreateSmallStack();
        body.Children.Add(CreateCardHeader("IconGps", CreateText("나침반 보정", "section")));
        body.Children.Add(CreateBoundText("Instructions", "hint"));
        // Here text is a binding path, so the banner shows the RevisionNotice value and appears
        // when HasRevisionNotice is true.
        body.Children.Add(CreateNotice("warn", "RevisionNotice", "HasRevisionNotice"));
        // isPath false makes the banner show this fixed sentence while its visibility still binds
        // to IsMagMissing.
        body.Children.Add(CreateNotice("warn", "FC가 자기장계를 보고하지 않습니다.", "IsMagMissing", isPath: false));

        var actions = new WrapPanel();
        WithResource(actions, WrapPanel.ItemSpacingProperty, "GapMedium");
        var start = CreateCommandButton("primary", "StartCommand", CreateButtonContent("IconPlay", "나침반 보정 시작"));
        // The tooltip shows why starting is blocked; whether the button is enabled comes from the
        // bound command's CanExecute.
        WithBinding(start, ToolTip.TipProperty, "CannotStartReason");
        actions.Children.Add(start);
        var cancel = CreateCommandButton("neutral", "CancelCommand", "취소");
        // Cancel, progress bar and tip all share IsCalibrating, so they appear and disappear
        // together.
        WithBinding(cancel, IsVisibleProperty, "IsCalibrating");
        actions.Children.Add(cancel);
        body.Children.Add(actions);

        var progress = new ProgressBar { Minimum = 0, Maximum = 100, ShowProgressText = true };
        WithBinding(progress, RangeBase.ValueProperty, "ProgressPercent");
        WithBinding(progress, IsVisibleProperty, "IsCalibrating");
        body.Children.Add(progress);
        var tip = CreateBoundText("TipText", "hint");
        WithBinding(tip, IsVisibleProperty, "IsCalibrating");
        body.Children.Add(tip);

        var sphere = new MagSphereControl { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Left };
        WithBinding(sphere, MagSphereControl.PointCloudProperty, "PointCloud");
        WithBinding(sphere, MagSphereControl.CompletionMaskProperty, "CompletionMask");
        WithBinding(sphere, MagSphereControl.DirectionProperty, "Direction");
        WithBinding(sphere, MagSphereControl.RevisionProperty, "SphereRevision");
        WithBinding(sphere, IsVisibleProperty, "HasSphereView");
        body.Children.Add(sphere);
        body.Children.Add(CreateBoundText("CoverageText", "meta"));

        // Each result banner uses its message both as text and as visibility source;
        // IsNotNullOrEmpty hides it while the message is null or empty.
        body.Children.Add(CreateNotice("success", "ResultMessage", "ResultMessage", converter: StringConverters.IsNotNullOrEmpty));
        body.Children.Add(CreateNotice("error", "ErrorMessage", "ErrorMessage", converter: StringConverters.IsNotNullOrEmpty));

        var offsets = new WrapPanel();
        WithResource(offsets, WrapPanel.ItemSpacingProperty, "GapLarge");
        offsets.Children.Add(CreateText("FC 오프셋", "key"));
        // Adds a label and a bound value per axis, binding OffsetX, OffsetY and OffsetZ.
        foreach (var axis in new[] { "X", "Y", "Z" })
        {
            offsets.Children.Add(CreateText(axis, "meta"));
            offsets.Children.Add(CreateBoundText("Offset" + axis, "mono"));
        }
        body.Children.Add(offsets);
        body.Children.Add(CreateBoundText("UseText", "meta"));

        var enableUse = CreateSmallStack();
        // The hint and the COMPASS_USE button sit in one stack, so both show only while
        // ShowEnableUse is true.
        WithBinding(enableUse, IsVisibleProperty, "ShowEnableUse");
        enableUse.Children.Add(CreateBoundText("EnableUseHint", "hint"));
        enableUse.Children.Add(CreateCommandButton("primary", "EnableCompassUseCommand", new TextBlock { Text = "COMPASS_USE 켜기" }));
        body.Children.Add(enableUse);
        var useMessage = CreateBoundText("UseWriteMessage", "meta");
        // Visibility binds the same path as the text, hiding the line while the message is empty.
        WithBinding(useMessage, IsVisibleProperty, "UseWriteMessage", StringConverters.IsNotNullOrEmpty);
        body.Children.Add(useMessage);

        card.Child = body;
        return card;
    }

    private static Control BuildImuCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        WithBinding(card, DataContextProperty, "Owner.ImuCalibration");

        var body = CreateSmallStack();
        body.Children.Add(CreateCardHeader("IconChip", CreateText("IMU 보정 (자이로·가속도·수평)", "section"),
            CreateText("기체를 평평한 곳에 두고 움직이지 않은 채로 보정합니다.", "cardSubtitle")));

        var actions = new WrapPanel();
        WithResource(actions, WrapPanel.ItemSpacingProperty, "GapMedium");
        WithResource(actions, WrapPanel.LineSpacingProperty, "GapSmall");
        actions.Children.Add(CreateCommandButton("primary", "CalibrateGyroCommand", "자이로 보정"));
        actions.Children.Add(CreateCommandButton("primary", "CalibrateAccelCommand", "가속도 보정"));
        actions.Children.Add(CreateCommandButton("primary", "CalibrateLevelCommand", "수평 보정"));
        // Runs after all three buttons are added, so each gets the same CannotStartReason tooltip.
        foreach (var button in actions.Children)
            WithBinding(button, ToolTip.TipProperty, "CannotStartReason");
        body.Children.Add(actions);

        var result = CreateBoundText("ResultText");
        // Adds the error style class to the result text while HasError is true.
        result.BindClass("error", new Binding("HasError"), null!);
        body.Children.Add(result);

        card.Child = body;
        return card;
    }

    private static Button CreateCommandButton(string cssClass, string commandPath, object content)
    {
        // content may be plain text or a control; the cards pass both kinds.
        var button = new Button { Content = content };
        button.Classes.Add(cssClass);
        WithBinding(button, Button.CommandProperty, commandPath);
        WithResource(button, MinHeightProperty, "HeightControl");
        WithResource(button, PaddingProperty, "PaddingControl");
        return button;
    }

    private static TextBlock CreateBoundText(string path, string? cssClass = null)
    {
        // Starts empty for the binding to fill; wrapping lets long view-model messages break
        // across lines.
        var block = CreateText(string.Empty, cssClass, wrap: true);
        WithBinding(block, TextBlock.TextProperty, path);
        return block;
    }

    /// <summary>한 줄 알림 띠. <paramref name="isPath"/>가 거짓이면 <paramref name="text"/>는 고정 문구다.</summary>
    private static Border CreateNotice(string kind, string text, string visiblePath, bool isPath = true, IValueConverter? converter = null)
    {
        var banner = new Border();
        // The kind class (warn, success or error) sits beside banner so styles can pick the
        // banner's look.
        banner.Classes.AddRange(new[] { "banner", kind });
        WithBinding(banner, IsVisibleProperty, visiblePath, converter);
        banner.Child = isPath ? CreateBoundText(text) : CreateText(text, wrap: true);
        return banner;
    }
}
