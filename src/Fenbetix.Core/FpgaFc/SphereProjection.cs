namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// Sphere-surface orbit (yaw + pitch) and orthographic projection of arbitrary 3D vectors
/// onto the 2D canvas. Shared by the magnetometer recorder and the calibration view so both
/// manipulate the data with the same semantics.
///
/// Projection: p = R_x(Pitch) · R_z(Yaw) · v, screen = (p.X, p.Z); depth = -p.Y.
/// Pitch is clamped to |pitch| ≤ 85° when dragging; Yaw wraps to [-π, π].
/// </summary>
public readonly record struct SphereProjection(double Yaw, double Pitch)
{
    /// <summary>Default asymmetric orbit: Yaw = -30° (blue toward the observer), Pitch = +25.7°.</summary>
    public static SphereProjection Default { get; } =
        new(-Math.PI / 6.0, Math.PI / 7.0);

    /// <summary>
    /// Maximum absolute pitch: |pitch| ≤ 85°.
    /// </summary>
    public const double MaxPitch = 1.4835298641951802;

    /// <summary>Orbital rotation around Z [rad]. Normalized to [-π, π].</summary>
    public double Yaw { get; init; } = Yaw;

    /// <summary>Orbital tilt around X [rad]. Clamped to ±<see cref="MaxPitch"/>.</summary>
    public double Pitch { get; init; } = Pitch;

    /// <summary>Rotate the orbit by a mouse delta [px]. No-inertia model:
    /// dx → Yaw (negative), dy → Pitch; Pitch is clamped. Result is immutable; the caller
    /// stores it.</summary>
    public SphereProjection Drag(double dx, double dy, double radiansPerPixel)
        // No-inertia model: the delta maps directly onto the angle.
        // Yaw wraps to [-π, π] (a full revolution returns to the same view); Pitch is clamped.
        => new(NormalizeAngle(Yaw - dx * radiansPerPixel),
               Math.Clamp(Pitch + dy * radiansPerPixel, -MaxPitch, MaxPitch));

    /// <summary>
    /// Orthographic projection with no scaling or offset; the caller centers and scales the result.
    /// Lines below apply a Z rotation by Yaw, then an X rotation by Pitch.
    /// </summary>
    public (double X, double Y, double Depth) Project(MagVector v)
    {
        var (sinYaw, cosYaw) = Math.SinCos(Yaw);
        double x1 = v.X * cosYaw - v.Y * sinYaw;
        double y1 = v.X * sinYaw + v.Y * cosYaw;
        var (sinPitch, cosPitch) = Math.SinCos(Pitch);
        double y2 = y1 * cosPitch - v.Z * sinPitch;
        double zr = y1 * sinPitch + v.Z * cosPitch;
        // screen_x = p.X; screen_up = p.Z; depth = -p.Y.
        return (x1, zr, -y2);
    }

    /// <summary>Normalizes an angle (rad) to [-π, π].</summary>
    private static double NormalizeAngle(double a)
    {
        // C# % keeps the dividend's sign, so the result lies in (-2π, 2π) and one correction is
        // enough. Example: 4 rad becomes 4 - 2π ≈ -2.28.
        a %= Math.Tau;
        if (a > Math.PI) a -= Math.Tau;
        else if (a < -Math.PI) a += Math.Tau;
        return a;
    }
}
