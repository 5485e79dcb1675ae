/*
 * Draws a horizontal PWM bar that maps values between MinLimit and MaxLimit onto the control's
 * width, clamping anything outside the limits to the nearest edge. Render paints its layers in a
 * fixed back-to-front order: the rounded track, then the calibrated band with its endpoint ticks
 * and trim tick, then the observed min/max band with red markers, then the green observed-trim
 * marker, then the fill bar up to Value, and last the value indicator line. Each nullable marker
 * property is drawn only when it has a value. A change to any of the nine styled properties
 * schedules a repaint.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Fenbetix.Controls;

public sealed class PwmBarControl : Control
{
    /// <summary>
    /// Brushes and pens are immutable statics, so every instance shares them and they are created
    /// only once.
    /// </summary>
    private static readonly IBrush TrackBackgroundBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(24, 27, 33));

    private static readonly IPen TrackBorderPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(45, 50, 60)));

    private static readonly IBrush CalibratedRangeBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(20, 255, 255, 255));

    private static readonly IPen CalibratedTickPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(100, 110, 125)));

    private static readonly IPen CalibratedCenterTickPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(170, 185, 205)), 1.5);

    private static readonly IBrush FillBarBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(42, 122, 222));

    private static readonly IPen ValueIndicatorPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(96, 165, 250)), 2);

    private static readonly IBrush ObservedRangeBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(40, 59, 130, 246));

    private static readonly IPen ObservedMinPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(239, 68, 68)), 1.5);

    private static readonly IPen ObservedMaxPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(239, 68, 68)), 1.5);

    private static readonly IPen ObservedTrimPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(16, 185, 129)), 1.5);

    /// <summary>
    /// With the default limits of 800 and 2200, the default Value of 1500 sits at (1500 - 800) /
    /// 1400 = 50% of the width.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<PwmBarControl, double>(nameof(Value), 1500);

    public static readonly StyledProperty<double> MinLimitProperty =
        AvaloniaProperty.Register<PwmBarControl, double>(nameof(MinLimit), 800);

    public static readonly StyledProperty<double> MaxLimitProperty =
        AvaloniaProperty.Register<PwmBarControl, double>(nameof(MaxLimit), 2200);

    /// <summary>
    /// A null value on any observed or calibrated property means Render skips that marker.
    /// </summary>
    public static readonly StyledProperty<double?> ObservedMinProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(ObservedMin));

    public static readonly StyledProperty<double?> ObservedMaxProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(ObservedMax));

    public static readonly StyledProperty<double?> ObservedTrimProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(ObservedTrim));

    public static readonly StyledProperty<double?> CalibratedMinProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(CalibratedMin));

    public static readonly StyledProperty<double?> CalibratedTrimProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(CalibratedTrim));

    public static readonly StyledProperty<double?> CalibratedMaxProperty =
        AvaloniaProperty.Register<PwmBarControl, double?>(nameof(CalibratedMax));

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double MinLimit
    {
        get => GetValue(MinLimitProperty);
        set => SetValue(MinLimitProperty, value);
    }

    public double MaxLimit
    {
        get => GetValue(MaxLimitProperty);
        set => SetValue(MaxLimitProperty, value);
    }

    public double? ObservedMin
    {
        get => GetValue(ObservedMinProperty);
        set => SetValue(ObservedMinProperty, value);
    }

    public double? ObservedMax
    {
        get => GetValue(ObservedMaxProperty);
        set => SetValue(ObservedMaxProperty, value);
    }

    public double? ObservedTrim
    {
        get => GetValue(ObservedTrimProperty);
        set => SetValue(ObservedTrimProperty, value);
    }

    public double? CalibratedMin
    {
        get => GetValue(CalibratedMinProperty);
        set => SetValue(CalibratedMinProperty, value);
    }

    public double? CalibratedTrim
    {
        get => GetValue(CalibratedTrimProperty);
        set => SetValue(CalibratedTrimProperty, value);
    }

    public double? CalibratedMax
    {
        get => GetValue(CalibratedMaxProperty);
        set => SetValue(CalibratedMaxProperty, value);
    }

    static PwmBarControl()
    {
        // Render runs again only when one of the properties listed here changes, so any new visual
        // property also has to be added to this list.
        AffectsRender<PwmBarControl>(
            ValueProperty,
            MinLimitProperty,
            MaxLimitProperty,
            ObservedMinProperty,
            ObservedMaxProperty,
            ObservedTrimProperty,
            CalibratedMinProperty,
            CalibratedTrimProperty,
            CalibratedMaxProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        Rect bounds = Bounds;
        double width = bounds.Width;
        double height = bounds.Height;

        // A control with zero size draws nothing.
        if (width <= 0 || height <= 0)
            return;

        double minLimit = MinLimit;
        double maxLimit = MaxLimit;

        // ToX captures minLimit and maxLimit as variables, not as copied values, so it sees the
        // maxLimit correction below even though it is declared first. For example, with limits
        // 1000–2000 and a width of 200, a pwm of 1500 maps to 100, and 2500 clamps to 2000 and
        // maps to 200.
        double ToX(double pwm)
        {
            double clamped = Math.Clamp(pwm, minLimit, maxLimit);
            return (clamped - minLimit) / (maxLimit - minLimit) * width;
        }

        // If MaxLimit were below MinLimit, Math.Clamp would throw, and equal limits would make the
        // span zero and give NaN. Forcing a span of 1 keeps ToX defined, so with limits 1000–1001
        // any value of 1001 or more maps to the full width.
        if (maxLimit <= minLimit)
        {
            maxLimit = minLimit + 1;
        }

        // Track background
        var trackRect = new Rect(0.5, 0.5, Math.Max(0, width - 1), Math.Max(0, height - 1));
        // trackRect is inset by 0.5 and shrunk by 1, so a border stroke centred on the rectangle's
        // edge stays inside Bounds.
        const double cornerRadius = 3;
        context.DrawRectangle(
            TrackBackgroundBrush,
            TrackBorderPen,
            new RoundedRect(trackRect, cornerRadius));

        // Calibrated range band + tick marks
        double? cMin = CalibratedMin;
        double? cTrim = CalibratedTrim;
        double? cMax = CalibratedMax;

        // The band and its ticks are drawn only when both ends are set and the maximum is strictly
        // greater than the minimum; an equal or inverted calibration draws neither.
        if (cMin is not null && cMax is not null && cMax.Value > cMin.Value)
        {
            double cMinX = ToX(cMin.Value);
            double cMaxX = ToX(cMax.Value);
            // The band is inset by 1 at the top and bottom so it sits inside the track border.
            var bandRect = new Rect(cMinX, 1, Math.Max(0, cMaxX - cMinX), Math.Max(0, height - 2));

            // Band brush: semi-transparent neutral white
            context.DrawRectangle(CalibratedRangeBrush, null, bandRect);

            // Tick lines at endpoints
            context.DrawLine(CalibratedTickPen, new Point(cMinX, 1), new Point(cMinX, height - 1));
            context.DrawLine(CalibratedTickPen, new Point(cMaxX, 1), new Point(cMaxX, height - 1));
        }

        // The trim tick does not depend on the band, so it is drawn even when CalibratedMin or
        // CalibratedMax is null.
        if (cTrim is not null)
        {
            double cTrimX = ToX(cTrim.Value);
            context.DrawLine(CalibratedCenterTickPen, new Point(cTrimX, 1), new Point(cTrimX, height - 1));
        }

        // Observed min / max range
        double? minObs = ObservedMin;
        double? maxObs = ObservedMax;

        // Both observed values must be present. The red markers are drawn even when the band is
        // skipped; for example, if both values are below MinLimit, both clamp to x = 0 and the two
        // lines overlap at the left edge.
        if (minObs is not null && maxObs is not null)
        {
            double minObsX = ToX(minObs.Value);
            double maxObsX = ToX(maxObs.Value);

            // The band check runs on pixel positions after clamping, so a range that lies entirely
            // outside the limits collapses and draws no band.
            if (maxObsX > minObsX)
            {
                // Range band brush: semi-transparent blue
                var rangeRect = new Rect(minObsX, 1, maxObsX - minObsX, Math.Max(0, height - 2));
                context.DrawRectangle(ObservedRangeBrush, null, rangeRect);
            }

            // Min/Max line markers
            context.DrawLine(ObservedMinPen, new Point(minObsX, 1), new Point(minObsX, height - 1));
            context.DrawLine(ObservedMaxPen, new Point(maxObsX, 1), new Point(maxObsX, height - 1));
        }

        // Observed trim overlay marker
        double? trimObs = ObservedTrim;
        if (trimObs is not null)
        {
            double trimObsX = ToX(trimObs.Value);
            context.DrawLine(ObservedTrimPen, new Point(trimObsX, 1), new Point(trimObsX, height - 1));
        }

        // Filled PWM bar from left to current value
        double valueWidth = ToX(Value);
        // The fill starts at x = 1, inside the border, and is skipped when valueWidth is 1 or
        // less, which avoids an empty rectangle. The indicator line after this block is always
        // drawn, and because it comes last it sits on top of every other layer.
        if (valueWidth > 1)
        {
            // The fill is inset 1.5 from the top and shrunk by 3 in height, so it sits inside the
            // band and marker area.
            var fillRect = new Rect(1, 1.5, Math.Max(0, valueWidth - 1), Math.Max(0, height - 3));
            context.DrawRectangle(FillBarBrush, null, new RoundedRect(fillRect, 2));
        }

        // Current value indicator line
        context.DrawLine(ValueIndicatorPen,
            new Point(valueWidth, 0.5),
            new Point(valueWidth, height - 0.5));
    }
}
