/*
 * Lays out visible children in a row-major grid of equal-width cells, where each row is as tall as
 * its tallest child. MeasureOverride gets the column count from ResponsiveColumns.For, using the
 * available width, MinItemWidth, MaxColumns, Spacing and the number of visible children, and
 * stores it in _columns. ArrangeOverride reuses that stored count, so it depends on a measure pass
 * having run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Fenbetix.Core.Layout;

namespace Fenbetix.Controls;

public sealed class ResponsiveColumnsPanel : Panel
{
    /// <summary>
    /// _columns is the column count chosen by the most recent measure, and ArrangeOverride reads
    /// it.
    /// </summary>
    private int _columns = 1;
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<ResponsiveColumnsPanel, double>(nameof(MinItemWidth), 200);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<ResponsiveColumnsPanel, int>(nameof(MaxColumns), 4);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<ResponsiveColumnsPanel, double>(nameof(Spacing));

    static ResponsiveColumnsPanel()
    {
        // Changing any of these three properties triggers a new measure, and therefore a new
        // column count.
        AffectsMeasure<ResponsiveColumnsPanel>(
            MinItemWidthProperty, MaxColumnsProperty, SpacingProperty);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = Children.Where(c => c.IsVisible).ToList();
        _columns = ResponsiveColumns.For(
            availableSize.Width, MinItemWidth, MaxColumns, Spacing, items.Count);

        // When the width is unconstrained, each cell is given MinItemWidth; otherwise the width
        // left after the gaps is split evenly. For example, a width of 650 with spacing 25 and 3
        // columns gives (650 - 50) / 3 = 200.
        double cellW = double.IsInfinity(availableSize.Width)
            ? MinItemWidth
            : Math.Max(0, (availableSize.Width - Spacing * (_columns - 1)) / _columns);

        double totalH = 0;
        for (int start = 0; start < items.Count; start += _columns)
        {
            double rowH = 0;
            foreach (var item
                     in items.Skip(start).Take(_columns))
            {
                item.Measure(new Size(cellW, double.PositiveInfinity));
                rowH = Math.Max(rowH, item.DesiredSize.Height);
            }
            // Spacing is added before every row except the first, so N rows have N - 1 gaps.
            totalH += rowH + (start > 0 ? Spacing : 0);
        }
        // With an unconstrained width, the panel reports the width its cells and gaps need;
        // otherwise it claims the full available width.
        return new Size(double.IsInfinity(availableSize.Width)
                            ? cellW * _columns + Spacing * (_columns - 1)
                            : availableSize.Width, totalH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arrange in row-major order using the column count from the last measure.
        var items = Children.Where(c => c.IsVisible).ToList();
        // The cell width is recomputed from finalSize, which can differ from the size used during
        // measure.
        double cellW = Math.Max(0, (finalSize.Width - Spacing * (_columns - 1)) / _columns);
        double y = 0;
        for (int start = 0; start < items.Count; start += _columns)
        {
            var row = items.Skip(start).Take(_columns).ToList();
            // Each row's height comes from the DesiredSize values measured in MeasureOverride.
            double rowH = row.Max(c => c.DesiredSize.Height);
            for (int col = 0; col < row.Count; col++)
                row[col].Arrange(new Rect(col * (cellW + Spacing), y, cellW, rowH));
            // Spacing is also added after the last row, but the panel returns finalSize, so that
            // trailing gap has no effect.
            y += rowH + Spacing;
        }
        return finalSize;
    }
}
