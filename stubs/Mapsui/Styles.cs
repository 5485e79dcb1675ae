// 대역(stand-in): Mapsui.Styles — 색, 붓, 펜, 글꼴, 선 스타일(VectorStyle), 기호 스타일(SymbolStyle).
namespace Mapsui.Styles;

public readonly record struct Color(int A, int R, int G, int B)
{
    public static Color White { get; } = new(255, 255, 255, 255);

    public static Color FromArgb(int a, int r, int g, int b) => new(a, r, g, b);
}

public sealed class Brush(Color color)
{
    public Color Color { get; } = color;
}

public sealed class Pen(Color color, double width)
{
    public Color Color { get; } = color;

    public double Width { get; } = width;
}

public sealed class Font
{
    public double Size { get; set; }
}

public interface IStyle
{
}

/// <summary>선 도형을 <see cref="Line"/> 펜으로 그린다.</summary>
public sealed class VectorStyle : IStyle
{
    public Pen? Line { get; set; }
}

public enum SymbolType
{
    Triangle,
}

/// <summary>점 피처를 기호로 그린다. 회전은 북쪽에서 시계 방향 도.</summary>
public sealed class SymbolStyle : IStyle
{
    public SymbolType SymbolType { get; set; }

    public double SymbolScale { get; set; } = 1;

    public double SymbolRotation { get; set; }

    public Brush? Fill { get; set; }

    public Pen? Outline { get; set; }

    /// <summary>지도와 함께 돈다. 대역의 지도는 돌지 않는다.</summary>
    public bool RotateWithMap { get; set; }

    public float Opacity { get; set; } = 1;
}
