// 대역(stand-in): Mapsui.UI.Avalonia.MapControl — 지도를 그리는 Avalonia 컨트롤.
// 민무늬 바탕 위에 레이어의 피처(점 기호, 선)를 보는 곳의 투영(구면 메르카토르)으로 그리고, 왼쪽 버튼으로 끌면 지도를 옮긴다.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Point = Avalonia.Point;

namespace Mapsui.UI.Avalonia;

public sealed class MapControl : Control, IDisposable
{
    // 기호 크기 1배의 한 변(픽셀).
    private const double SymbolSize = 32;

    private static readonly IBrush Background = new SolidColorBrush(global::Avalonia.Media.Color.FromRgb(32, 36, 42));

    private Map? _map;
    private Point? _dragFrom;

    public MapControl()
    {
        ClipToBounds = true;
    }

    public Map? Map
    {
        get => _map;
        set
        {
            if (_map is not null) _map.Navigator.ViewportChanged -= InvalidateVisual;
            _map = value;
            if (_map is not null)
            {
                _map.Navigator.SetSize(Bounds.Width, Bounds.Height);
                _map.Navigator.ViewportChanged += InvalidateVisual;
            }
            InvalidateVisual();
        }
    }

    public void RefreshGraphics() => InvalidateVisual();

    public void Dispose() => Map = null;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        _map?.Navigator.SetSize(e.NewSize.Width, e.NewSize.Height);
        base.OnSizeChanged(e);
    }

    /// <summary>
    /// Only a left-button drag is handled, and only as panning, whereas Mapsui's MapControl also
    /// zooms by mouse wheel and touch gestures.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _dragFrom = e.GetPosition(this);
            e.Pointer.Capture(this);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragFrom is not { } from || _map is null) return;
        Point now = e.GetPosition(this);
        _map.Navigator.Pan(now.X - from.X, now.Y - from.Y);
        _dragFrom = now;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _dragFrom = null;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragFrom = null;
    }

    /// <summary>
    /// Only point features with a SymbolStyle and line strings with a VectorStyle are drawn, and
    /// other geometries and styles, which Mapsui renders, are skipped without notice.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Background, new Rect(Bounds.Size));
        if (_map is null) return;
        Viewport viewport = _map.Navigator.Viewport;
        foreach (Layer layer in _map.Layers)
        {
            foreach (BaseFeature feature in layer.Features)
            {
                foreach (IStyle style in feature.Styles)
                {
                    if (feature is PointFeature point && style is SymbolStyle symbol)
                        DrawSymbol(context, viewport.WorldToScreen(point.Point.X, point.Point.Y), symbol);
                    else if (feature is GeometryFeature { Geometry: LineString line } && style is VectorStyle { Line: { } pen })
                        DrawLine(context, viewport, line, pen);
                }
            }
        }
    }

    private static void DrawSymbol(DrawingContext context, (double X, double Y) at, SymbolStyle symbol)
    {
        // SymbolType is not read, so every symbol is the same triangle, unlike Mapsui, which draws
        // the shape that SymbolType names.
        double half = SymbolSize * symbol.SymbolScale / 2;
        var geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            // 꼭짓점이 북쪽(위)을 가리키는 삼각형.
            g.BeginFigure(new Point(0, -half), true);
            g.LineTo(new Point(half * 0.8, half));
            g.LineTo(new Point(-half * 0.8, half));
            g.EndFigure(true);
        }

        Matrix transform = Matrix.CreateRotation(symbol.SymbolRotation * Math.PI / 180) * Matrix.CreateTranslation(at.X, at.Y);
        using (context.PushOpacity(symbol.Opacity))
        using (context.PushTransform(transform))
        {
            context.DrawGeometry(
                symbol.Fill is { } fill ? new SolidColorBrush(ToAvalonia(fill.Color)) : null,
                symbol.Outline is { } outline ? ToAvalonia(outline) : null,
                geometry);
        }
    }

    private static void DrawLine(DrawingContext context, Viewport viewport, LineString line, Styles.Pen pen)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            for (int i = 0; i < line.NumPoints; i++)
            {
                Coordinate c = line.GetCoordinateN(i);
                (double x, double y) = viewport.WorldToScreen(c.X, c.Y);
                if (i == 0) g.BeginFigure(new Point(x, y), false);
                else g.LineTo(new Point(x, y));
            }
            g.EndFigure(false);
        }

        context.DrawGeometry(null, ToAvalonia(pen), geometry);
    }

    private static global::Avalonia.Media.Pen ToAvalonia(Styles.Pen pen) =>
        new(new SolidColorBrush(ToAvalonia(pen.Color)), pen.Width, lineJoin: PenLineJoin.Round, lineCap: PenLineCap.Round);

    private static global::Avalonia.Media.Color ToAvalonia(Styles.Color color) =>
        global::Avalonia.Media.Color.FromArgb((byte)color.A, (byte)color.R, (byte)color.G, (byte)color.B);
}
