using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

/// <summary>3차원 벡터 — 구 표면의 한 점을 가리킨다.</summary>
public readonly record struct MagVector(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>
    /// This is an exact comparison, so only a true zero vector counts; -0.0 also compares equal to
    /// 0.
    /// </summary>
    public bool IsZero => X == 0 && Y == 0 && Z == 0;

    public static MagVector operator -(MagVector a, MagVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static MagVector operator *(MagVector a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    /// <summary>단위벡터. 0벡터면 <c>null</c>.</summary>
    public MagVector? Normalized()
    {
        var length = Length;
        // A zero length gives null. So does a NaN or infinite length, which happens when the
        // squared components overflow. For example, (3, 4, 0) becomes (0.6, 0.8, 0).
        return length > 0 && double.IsFinite(length) ? new MagVector(X / length, Y / length, Z / length) : null;
    }
}

/// <summary>
/// <c>MAG_CAL_PROGRESS</c> 하나.
/// </summary>
/// <remarks>
/// <para>
/// 한 프레임이 진행률 숫자 하나와 구 데이터(방향, 찍힌 구역)를 싣는다. 방향과 구역은
/// <b>각각 null일 수 있다</b>.
/// </para>
/// <para>
/// <c>float Direction.X @0, Y @4, Z @8</c> · <c>byte CompletionPct @16</c> ·
/// <c>byte[10] CompletionMask @17..26</c><br/>
/// 1바이트가 8구역이라 80구역 전부를 싣는다. 구역마다 <c>바이트 &amp; (1 &lt;&lt; (SectionIndex(v) &amp; 7))</c>이면 찍힌 것이다.
/// </para>
/// </remarks>
public sealed record MagCalProgressInfo(int CompletionPct, MagVector? Direction, byte[]? CompletionMask)
{
    /// <summary>구 표면 데이터가 있다(방향·구역 중 하나라도).</summary>
    public bool HasSphereData => Direction != null || CompletionMask != null;

    /// <summary>캘리브레이션 시작 직후 펌웨어가 보내는 빈 프레임 — 방향이 (0, 0, 1)이고 구역이 전부 0이다.</summary>
    public bool IsStartPlaceholder =>
        Direction is { X: 0, Y: 0, Z: 1 } && CompletionMask is { } m && Array.TrueForAll(m, b => b == 0);

    /// <summary>페이로드를 진행률·방향·구역 마스크로 푼다.</summary>
    /// <remarks>방향도 없고 찍힌 구역도 없으면 구역 마스크는 null이다.</remarks>
    /// <param name="frame">수신한 프레임.</param>
    public static MagCalProgressInfo Decode(MavlinkFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Byte values from 101 to 255 are reported as 100.
        var pct = Math.Min(100, (int)frame.ReadU8(MavlinkPayloads.MagCalProgress.CompletionPct));

        var raw = new MagVector(frame.ReadFloat(MavlinkPayloads.MagCalProgress.DirectionX), frame.ReadFloat(MavlinkPayloads.MagCalProgress.DirectionY), frame.ReadFloat(MavlinkPayloads.MagCalProgress.DirectionZ));
        // An all-zero direction means "no direction", not a point on the sphere.
        var direction = raw.IsZero ? null : raw.Normalized();

        var mask = new byte[MavlinkPayloads.MagCalProgress.CompletionMaskLength];
        var anyBit = false;
        for (var i = 0; i < mask.Length; i++)
        {
            mask[i] = frame.ReadU8(MavlinkPayloads.MagCalProgress.CompletionMask + i);
            anyBit |= mask[i] != 0;
        }

        // The mask is dropped only when it is all zero and there is no direction. A placeholder
        // frame keeps its empty mask because (0, 0, 1) survives normalization unchanged.
        return new MagCalProgressInfo(pct, direction, anyBit || direction != null ? mask : null);
    }

    /// <summary>캘리브레이션 시작 상태. 방향·구역이 아직 오지 않았다.</summary>
    public static MagCalProgressInfo Started { get; } = new(0, null, null);
}
