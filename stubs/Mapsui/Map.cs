// 대역(stand-in): Mapsui의 Map·Navigator·Viewport·MPoint·MRect — 지도(레이어·위젯)와 보는 곳(중심·해상도).
// 좌표는 구면 메르카토르 미터, 해상도는 화면 1픽셀이 덮는 미터.
using System.Collections;
using System.Collections.Concurrent;
using Mapsui.Layers;
using Mapsui.Widgets;

namespace Mapsui;

public sealed class MPoint(double x, double y)
{
    public double X { get; set; } = x;

    public double Y { get; set; } = y;
}

/// <summary>네 변의 값(왼쪽, 위, 오른쪽, 아래). 위젯 여백에 쓴다.</summary>
public sealed record MRect(double MinX, double MinY, double MaxX, double MaxY);

public sealed class Map : IDisposable
{
    public Navigator Navigator { get; } = new();

    public LayerCollection Layers { get; } = new();

    public ConcurrentQueue<IWidget> Widgets { get; } = new();

    public void Dispose()
    {
        foreach (Layer layer in Layers)
            (layer as IDisposable)?.Dispose();
    }
}

/// <summary>아래에서 위로 그리는 순서의 레이어 목록.</summary>
public sealed class LayerCollection : IEnumerable<Layer>
{
    private readonly List<Layer> _layers = [];

    // 묶음 번호(group)는 부르는 곳이 모두 0이라 순서만 따른다.
    public void Add(Layer layer, int group) => _layers.Add(layer);

    /// <summary>
    /// The group is ignored here too, whereas Mapsui orders layers by group first and only then by
    /// position.
    /// </summary>
    public void Insert(int index, Layer layer, int group) => _layers.Insert(index, layer);

    public void Remove(Layer layer) => _layers.Remove(layer);

    public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>지금 보는 곳: 중심(월드 좌표), 해상도, 화면 크기.</summary>
public sealed class Viewport
{
    public double CenterX { get; internal set; }

    public double CenterY { get; internal set; }

    public double Resolution { get; internal set; } = 1;

    public double Width { get; internal set; }

    public double Height { get; internal set; }

    /// <summary>
    /// Rotation is not applied here, whereas Mapsui's viewport also rotates points about the center
    /// in this conversion.
    /// </summary>
    public MPoint ScreenToWorld(double x, double y) =>
        new(CenterX + (x - Width / 2) * Resolution, CenterY - (y - Height / 2) * Resolution);

    internal (double X, double Y) WorldToScreen(double x, double y) =>
        (Width / 2 + (x - CenterX) / Resolution, Height / 2 - (y - CenterY) / Resolution);
}

/// <summary>보는 곳을 옮기고 확대·축소한다. 바뀌면 <see cref="ViewportChanged"/>로 컨트롤에 알린다.</summary>
public sealed class Navigator
{
    public Viewport Viewport { get; } = new();

    /// <summary>확대·축소 단계의 해상도(큰 것부터).</summary>
    public IReadOnlyList<double>? OverrideResolutions { get; set; }

    internal event Action? ViewportChanged;

    public void CenterOn(MPoint center)
    {
        Viewport.CenterX = center.X;
        Viewport.CenterY = center.Y;
        ViewportChanged?.Invoke();
    }

    public void CenterOnAndZoomTo(MPoint center, double resolution)
    {
        Viewport.Resolution = resolution;
        CenterOn(center);
    }

    /// <summary>한 단계 가까이. 단계 목록이 있으면 그 끝에서 멈춘다.</summary>
    public void ZoomIn() => ZoomTo(OverrideResolutions is { } levels
        ? levels.Where(r => r < Viewport.Resolution * (1 - 1e-9)).DefaultIfEmpty(Viewport.Resolution).Max()
        : Viewport.Resolution / 2);

    public void ZoomOut() => ZoomTo(OverrideResolutions is { } levels
        ? levels.Where(r => r > Viewport.Resolution * (1 + 1e-9)).DefaultIfEmpty(Viewport.Resolution).Min()
        : Viewport.Resolution * 2);

    internal void Pan(double dxPixels, double dyPixels)
    {
        Viewport.CenterX -= dxPixels * Viewport.Resolution;
        Viewport.CenterY += dyPixels * Viewport.Resolution;
        ViewportChanged?.Invoke();
    }

    internal void SetSize(double width, double height)
    {
        Viewport.Width = width;
        Viewport.Height = height;
    }

    private void ZoomTo(double resolution)
    {
        Viewport.Resolution = resolution;
        ViewportChanged?.Invoke();
    }
}
