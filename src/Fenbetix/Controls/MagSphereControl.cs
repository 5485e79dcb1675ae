/*
 * Draws the compass-calibration sphere as an orthographic view tilted about the X axis. It draws
 * the outline circle, each front-facing MagCalSphere section (filled when the completion mask
 * marks it), the measured point cloud rescaled onto the unit sphere, and a line for the current
 * direction. All drawing happens in Render and reads only the four styled properties. Setting any
 * of them, or bumping Revision after the cloud changes in place, schedules a redraw.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.Controls;

/// <summary>
/// 나침반 보정의 구체. 펌웨어가 찍었다고 알린 구역(80개)을 칠하고, 측정한 자기장 점 구름과 지금 방향을 정사영으로 그린다.
/// </summary>
public sealed class MagSphereControl : Control
{
    /// <summary>
    /// Project rotates by this angle about the X axis; at -1 rad, straight up (0,0,1) lands 0.84
    /// radius above center with depth 0.54, so it is on the front face.
    /// </summary>
    private const double Tilt = -1.0; // 위에서 비스듬히 내려다본다(라디안).

    private static readonly IPen OutlinePen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(100, 110, 125)));

    private static readonly IPen SectionPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromArgb(60, 170, 185, 205)));

    private static readonly IBrush FilledBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(110, 16, 185, 129));

    private static readonly IBrush FrontPointBrush =
        new ImmutableSolidColorBrush(Color.FromRgb(96, 165, 250));

    /// <summary>
    /// Back-side points use the front colour at lower alpha.
    /// </summary>
    private static readonly IBrush BackPointBrush =
        new ImmutableSolidColorBrush(Color.FromArgb(90, 96, 165, 250));

    private static readonly IPen DirectionPen =
        new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(239, 68, 68)), 2);

    public static readonly StyledProperty<MagPointCloud?> PointCloudProperty =
        AvaloniaProperty.Register<MagSphereControl, MagPointCloud?>(nameof(PointCloud));

    public static readonly StyledProperty<byte[]?> CompletionMaskProperty =
        AvaloniaProperty.Register<MagSphereControl, byte[]?>(nameof(CompletionMask));

    public static readonly StyledProperty<MagVector?> DirectionProperty =
        AvaloniaProperty.Register<MagSphereControl, MagVector?>(nameof(Direction));

    /// <summary>점 구름이 안에서 바뀌었음을 알리는 번호 — 바뀌면 다시 그린다.</summary>
    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<MagSphereControl, int>(nameof(Revision));

    static MagSphereControl()
    {
        // A mask array or cloud that is changed in place is redrawn only when its property is set
        // again or Revision changes.
        AffectsRender<MagSphereControl>(PointCloudProperty, CompletionMaskProperty, DirectionProperty, RevisionProperty);
    }

    public MagPointCloud? PointCloud
    {
        get => GetValue(PointCloudProperty);
        set => SetValue(PointCloudProperty, value);
    }

    public byte[]? CompletionMask
    {
        get => GetValue(CompletionMaskProperty);
        set => SetValue(CompletionMaskProperty, value);
    }

    public MagVector? Direction
    {
        get => GetValue(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    public int Revision
    {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // Largest circle that fits the smaller side, less a 2-unit margin; for example 200×150
        // bounds give radius 73, and a control too small for that draws nothing.
        double radius = Math.Min(Bounds.Width, Bounds.Height) / 2 - 2;
        if (radius <= 0)
            return;
        var center = new Point(Bounds.Width / 2, Bounds.Height / 2);

        // 단위 구 위의 점 → (화면 점, 앞면인가)
        (Point point, bool front) Project(MagVector v)
        {
            // X stays screen X, Y is rotated and flipped for screen coordinates, and depth is the
            // component toward the viewer, so depth ≥ 0 counts as front; (0,1,0) gives y 0.54 and
            // depth −0.84, so it is hidden.
            double y = v.Y * Math.Cos(Tilt) - v.Z * Math.Sin(Tilt);
            double depth = v.Y * Math.Sin(Tilt) + v.Z * Math.Cos(Tilt);
            return (new Point(center.X + v.X * radius, center.Y - y * radius), depth >= 0);
        }

        context.DrawEllipse(null, OutlinePen, center, radius, radius);

        // 앞면 구역: 찍혔으면 칠하고, 아니면 테두리만.
        byte[]? mask = CompletionMask;
        for (int section = 0; section < MagCalSphere.SectionCount; section++)
        {
            // Each section is drawn or skipped whole, based on whether its center faces the
            // viewer.
            if (!Project(MagCalSphere.Center(section)).front)
                continue;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                MagVector[] outline = MagCalSphere.Outline(section);
                // The outline becomes a closed polygon; passing true to BeginFigure lets the brush
                // fill it.
                g.BeginFigure(Project(outline[0]).point, true);
                for (int i = 1; i < outline.Length; i++)
                    g.LineTo(Project(outline[i]).point);
                g.EndFigure(true);
            }
            // With a null mask every section is drawn as an outline only.
            bool filled = mask is not null && MagCalSphere.IsFilled(mask, section);
            context.DrawGeometry(filled ? FilledBrush : null, SectionPen, geometry);
        }

        // 점 구름: 외접 상자 중심·반지름으로 단위 구에 맞춘다.
        MagPointCloud? cloud = PointCloud;
        // Radius must be positive because it is inverted below; an empty cloud draws nothing.
        if (cloud is { Count: > 0, Radius: > 0 })
        {
            MagVector zero = cloud.Center;
            double scale = 1 / cloud.Radius;
            for (int i = 0; i < cloud.Count; i++)
            {
                // Subtracting the center and dividing by the radius puts the fitted sphere on the
                // unit sphere; with radius 400, a point 400 units from center lands on the
                // outline.
                var (point, front) = Project((cloud[i] - zero) * scale);
                context.DrawEllipse(front ? FrontPointBrush : BackPointBrush, null, point, 1.5, 1.5);
            }
        }

        // Nothing is drawn when Direction is null or Normalized yields null; a direction pointing
        // to the back face is still drawn.
        if (Direction?.Normalized() is { } direction)
            context.DrawLine(DirectionPen, center, Project(direction).point);
    }
}
