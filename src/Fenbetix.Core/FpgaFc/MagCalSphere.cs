namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// 구 표면을 80개 구역으로 나눈다 — 높이(z) 띠 8개 × 경도 10칸.
/// </summary>
/// <remarks>
/// 1바이트가 8구역이므로 10바이트 = 80구역이다.
/// </remarks>
public static class MagCalSphere
{
    public const int Bands = 8;
    public const int Longitudes = 10;
    public const int SectionCount = Bands * Longitudes;
    /// <summary>
    /// z spans -1 to 1, so bands are 0.25 tall; equal z-slices of a sphere have equal area, so all
    /// sections match.
    /// </summary>
    public const double BandHeight = 2.0 / Bands;
    public const double LongitudeStep = 2 * Math.PI / Longitudes;

    /// <summary>벡터가 속할 구역(0…79). 0벡터면 -1.</summary>
    public static int SectionIndex(MagVector v)
    {
        if (v.Normalized() is not { } n)
            return -1;
        // Clamp puts z = 1 in the top band instead of band 8.
        var band = Math.Clamp((int)Math.Floor((n.Z + 1) / BandHeight), 0, Bands - 1);
        // Atan2 is shifted from [-π, π] to [0, 2π]; clamp puts π in cell 9. E.g. (1, 0, 0) gives
        // band 4, cell 5, section 45.
        var lon = Math.Clamp((int)Math.Floor((Math.Atan2(n.Y, n.X) + Math.PI) / LongitudeStep), 0, Longitudes - 1);
        return band * Longitudes + lon;
    }

    public static int Band(int section) => section / Longitudes;
    public static int Longitude(int section) => section % Longitudes;

    /// <summary>구역이 찍혔다.</summary>
    public static bool IsFilled(ReadOnlySpan<byte> mask, int section) =>
        (uint)section < SectionCount && section >> 3 < mask.Length && (mask[section >> 3] & (1 << (section & 7))) != 0;

    /// <summary>
    /// Out-of-range sections and bytes past the mask's end count as empty.
    /// </summary>
    public static int CountFilled(ReadOnlySpan<byte> mask)
    {
        var n = 0;
        for (var s = 0; s < SectionCount; s++)
        {
            if (IsFilled(mask, s))
                n++;
        }

        return n;
    }

    /// <summary>구역의 높이(z)·경도 범위.</summary>
    public static (double z0, double z1, double lon0, double lon1) Bounds(int section)
    {
        var band = Band(section);
        var lon = Longitude(section);
        var z0 = -1 + band * BandHeight;
        var l0 = -Math.PI + lon * LongitudeStep;
        return (z0, z0 + BandHeight, l0, l0 + LongitudeStep);
    }

    /// <summary>(높이 z, 경도 φ)의 구 표면 위 점.</summary>
    public static MagVector PointOnSphere(double z, double longitude)
    {
        // Max keeps a z slightly past ±1 from giving NaN.
        var r = Math.Sqrt(Math.Max(0, 1 - z * z));
        return new MagVector(r * Math.Cos(longitude), r * Math.Sin(longitude), z);
    }

    /// <summary>
    /// 구역을 에워싸는 구 표면 위 닫힌 경로 — (z0, lon0) 꼭짓점에서 출발해 네 변을 돈다.
    /// <paramref name="stepsPerEdge"/> = 한 변을 몇 점으로 쪼갤지.
    /// </summary>
    public static MagVector[] Outline(int section, int stepsPerEdge = 4)
    {
        var (z0, z1, l0, l1) = Bounds(section);
        // Each edge omits its end point, which is the next edge's start, so points never repeat.
        var points = new MagVector[stepsPerEdge * 4];
        int i = 0;
        for (int k = 0; k < stepsPerEdge; k++)
            points[i++] = PointOnSphere(z0, l0 + (l1 - l0) * k / stepsPerEdge);
        for (int k = 0; k < stepsPerEdge; k++)
            points[i++] = PointOnSphere(z0 + (z1 - z0) * k / stepsPerEdge, l1);
        for (int k = 0; k < stepsPerEdge; k++)
            points[i++] = PointOnSphere(z1, l1 - (l1 - l0) * k / stepsPerEdge);
        for (int k = 0; k < stepsPerEdge; k++)
            points[i++] = PointOnSphere(z1 - (z1 - z0) * k / stepsPerEdge, l0);
        return points;
    }

    /// <summary>구역의 중심(라벨 둘 자리).</summary>
    public static MagVector Center(int section)
    {
        var (z0, z1, l0, l1) = Bounds(section);
        return PointOnSphere((z0 + z1) / 2, (l0 + l1) / 2);
    }
}
