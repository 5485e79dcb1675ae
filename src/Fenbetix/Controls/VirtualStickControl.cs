/*
 * Draws a square pad with a knob and turns pointer drags or arrow keys into two values in the
 * Minimum to Maximum range. A pointer press captures the pointer and starts a drag, and each move
 * maps the position inside the travel rect to rounded values. A release or lost capture ends the
 * drag and snaps spring-enabled axes to Center. Render maps the values back through Fraction, with
 * Y inverted so larger values sit higher. The _dragging flag is the only state the pointer
 * handlers share.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Fenbetix.Controls;

/// <summary>
/// A two-axis controller: drag (or arrow-key) position maps to
/// <see cref="XValue"/>/<see cref="YValue"/>; either axis springs back to
/// <see cref="Center"/> on release when its spring flag is set.
/// </summary>
public sealed class VirtualStickControl : Control {
    /// <summary>
    /// Two-way binding by default means values written by Move, the key handler or Release flow
    /// back to a bound source.
    /// </summary>
    public static readonly StyledProperty<double> XValueProperty =
        AvaloniaProperty.Register<VirtualStickControl, double>(
            nameof(XValue), defaultValue: 1500, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<double> YValueProperty =
        AvaloniaProperty.Register<VirtualStickControl, double>(
            nameof(YValue), defaultValue: 1500, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<VirtualStickControl, double>(nameof(Minimum), defaultValue: 1050);
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<VirtualStickControl, double>(nameof(Maximum), defaultValue: 1950);
    public static readonly StyledProperty<double> CenterProperty =
        AvaloniaProperty.Register<VirtualStickControl, double>(nameof(Center), defaultValue: 1500);
    public static readonly StyledProperty<bool> SpringXProperty =
        AvaloniaProperty.Register<VirtualStickControl, bool>(nameof(SpringX), defaultValue: true);
    public static readonly StyledProperty<bool> SpringYProperty =
        AvaloniaProperty.Register<VirtualStickControl, bool>(nameof(SpringY), defaultValue: true);

    public double XValue { get => GetValue(XValueProperty); set => SetValue(XValueProperty, value); }
    public double YValue { get => GetValue(YValueProperty); set => SetValue(YValueProperty, value); }
    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Center { get => GetValue(CenterProperty); set => SetValue(CenterProperty, value); }
    public bool SpringX { get => GetValue(SpringXProperty); set => SetValue(SpringXProperty, value); }
    public bool SpringY { get => GetValue(SpringYProperty); set => SetValue(SpringYProperty, value); }

    private static readonly IBrush PadBrush = new ImmutableSolidColorBrush(Color.FromRgb(24, 27, 33));
    private static readonly IPen? PadPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(60, 66, 78)), 1);
    private static readonly IPen? GuidePen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(45, 50, 60)), 1);
    private static readonly IBrush KnobBrush = new ImmutableSolidColorBrush(Color.FromRgb(42, 122, 222));
    private static readonly IPen? KnobPen = new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(147, 197, 253)), 2);

    static VirtualStickControl() {
        // Focusable defaults to true so the control can take focus and receive the arrow keys
        // handled in OnKeyDown.
        AffectsRender<VirtualStickControl>(XValueProperty, YValueProperty, MinimumProperty, MaximumProperty);
        FocusableProperty.OverrideDefaultValue<VirtualStickControl>(true);
    }

    private bool _dragging;
    /// <summary>
    /// Used both as the knob radius and as the inset of Travel, so the knob centre stops one radius
    /// from the pad edge and the knob stays inside the pad.
    /// </summary>
    private const double KnobRatio = 0.09;
    private const double KeyStep = 25;

    /// <summary>Drawing rect: the control's bounds, kept square.</summary>
    private Rect Pad {
        get {
            // Example: bounds 200x100 give side 100 and the rect (50, 0, 100, 100), centred
            // horizontally.
            var side = System.Math.Min(Bounds.Width, Bounds.Height);
            return new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side);
        }
    }

    /// <summary>Knob travel area inside the pad, so it stays clear of the edge.</summary>
    private Rect Travel => Pad.Deflate(Pad.Width * KnobRatio);

    /// <summary>
    /// The Max(1, ...) divisor avoids dividing by zero when Maximum is not above Minimum. With the
    /// defaults 1050 to 1950, a value of 1500 gives 450 / 900 = 0.5.
    /// </summary>
    private double Fraction(double value) =>
        System.Math.Clamp((value - Minimum) / System.Math.Max(1, Maximum - Minimum), 0, 1);

    public override void Render(DrawingContext context) {
        var pad = Pad;
        // A zero-size control has nothing to draw.
        if (pad.Width <= 0) {
            return;
        }

        context.DrawRectangle(PadBrush, PadPen, pad, 6, 6);

        var travel = Travel;
        var centerX = travel.X + travel.Width * Fraction(Center);
        // Y is measured up from travel.Bottom, so a larger fraction is drawn higher, matching the
        // inversion in Move.
        var centerY = travel.Bottom - travel.Height * Fraction(Center);
        context.DrawLine(GuidePen, new Point(pad.X, centerY), new Point(pad.Right, centerY));
        context.DrawLine(GuidePen, new Point(centerX, pad.Y), new Point(centerX, pad.Bottom));

        var knob = new Point(
            travel.X + travel.Width * Fraction(XValue),
            travel.Bottom - travel.Height * Fraction(YValue));
        var radius = pad.Width * KnobRatio;
        context.DrawEllipse(KnobBrush, KnobPen, knob, radius, radius);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        _dragging = true;
        // Capture keeps moves and the release coming to this control even after the pointer leaves
        // its bounds.
        e.Pointer.Capture(this);
        Focus();
        Move(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        if (_dragging) {
            Move(e.GetPosition(this));
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        // Release runs before capture is cleared. If clearing capture raises OnPointerCaptureLost,
        // the _dragging guard turns that second Release into a no-op.
        Release();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
        base.OnPointerCaptureLost(e);
        // Ends the drag and applies the spring when capture is taken away without a release.
        Release();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Up adds to YValue because larger Y values are drawn higher. With the default range, 36
        // steps of 25 cross the full 900 span.
        var (dx, dy) = e.Key switch {
            Key.Left => (-KeyStep, 0.0),
            Key.Right => (KeyStep, 0.0),
            Key.Up => (0.0, KeyStep),
            Key.Down => (0.0, -KeyStep),
            _ => (0.0, 0.0),
        };
        if (dx == 0 && dy == 0) {
            return;
        }

        // Key moves are clamped but not rounded, and no spring follows them because _dragging
        // stays false.
        XValue = System.Math.Clamp(XValue + dx, Minimum, Maximum);
        YValue = System.Math.Clamp(YValue + dy, Minimum, Maximum);
        e.Handled = true;
    }

    private void Move(Point position) {
        var travel = Travel;
        // Travel is square, so a positive width also means a positive height for the division
        // below.
        if (travel.Width <= 0) {
            return;
        }

        var x = System.Math.Clamp((position.X - travel.X) / travel.Width, 0, 1);
        // Example: if travel starts at X 10 with width 100 and the pointer is at X 60, x is 0.5,
        // so XValue becomes 1050 + 0.5 * 900 = 1500.
        var y = System.Math.Clamp((travel.Bottom - position.Y) / travel.Height, 0, 1);
        XValue = System.Math.Round(Minimum + x * (Maximum - Minimum));
        YValue = System.Math.Round(Minimum + y * (Maximum - Minimum));
    }

    private void Release() {
        // The spring applies only to a pointer drag that was active, so values set with the
        // keyboard are kept.
        if (!_dragging) {
            return;
        }

        _dragging = false;
        if (SpringX) {
            XValue = Center;
        }

        if (SpringY) {
            YValue = Center;
        }
    }
}
