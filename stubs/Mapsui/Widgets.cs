// 대역(stand-in): Mapsui.Widgets와 축척 막대(Mapsui.Widgets.ScaleBar.ScaleBarWidget).
// 부르는 곳이 정하는 값만 받는다. 대역은 축척 막대를 그리지 않는다.
namespace Mapsui.Widgets
{
    public interface IWidget
    {
    }

    /// <summary>
    /// Each enum here has one member, while Mapsui's alignment enums also offer other positions
    /// such as Right and Top.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
    }

    public enum VerticalAlignment
    {
        Bottom,
    }
}

namespace Mapsui.Widgets.ScaleBar
{
    using Mapsui.Styles;

    public enum ScaleBarMode
    {
        Single,
    }

    public interface IUnitConverter
    {
    }

    public sealed class MetricUnitConverter : IUnitConverter
    {
        public static MetricUnitConverter Instance { get; } = new();
    }

    public sealed class ScaleBarWidget : IWidget
    {
        public ScaleBarWidget(Map map, string? projection)
        {
        }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public ScaleBarMode ScaleBarMode { get; set; }

        public IUnitConverter? UnitConverter { get; set; }

        public IUnitConverter? SecondaryUnitConverter { get; set; }

        public Color TextColor { get; set; }

        public Color Halo { get; set; }

        public MRect? Margin { get; set; }

        public Font? Font { get; set; }
    }
}
