/*
 * Maps a flight controller's frame class and frame type, plus an optional protocol revision, to
 * one of five fixed motor tables or to Unknown. The double overloads round their inputs and pass
 * them to the int overload, which makes the choice. Callers then read the returned
 * MotorLayoutInfo's Motors for numbering, position text, spin direction and normalized
 * coordinates. The tables are shared static instances, so the same frame always yields the same
 * object.
 */
using System;
using System.Collections.Generic;

namespace Fenbetix.Core.Outputs;

/// <summary>
/// One motor in a layout table. In the shown tables NormalizedX and NormalizedY place it relative
/// to the frame centre and stay within ±0.8.
/// </summary>
public sealed record MotorPositionInfo(
    int MotorNumber,
    string PositionName,
    MotorRotation Rotation,
    double NormalizedX,
    double NormalizedY)
{
    /// <summary>
    /// Any rotation other than Ccw, not only Cw, shows the clockwise text.
    /// </summary>
    public string RotationText => Rotation == MotorRotation.Ccw ? "CCW (반시계)" : "CW (시계)";

    public string SummaryText => $"{MotorNumber}: {PositionName} ({Rotation})";
}

/// <summary>
/// In every shown table MotorCount equals the number of entries in Motors. Unknown has zero of each
/// and IsKnown false, which is how callers can tell that no table applied.
/// </summary>
public sealed class MotorLayoutInfo
{
    public MotorLayoutInfo(
        string frameCode,
        string displayName,
        int motorCount,
        bool isKnown,
        IReadOnlyList<MotorPositionInfo> motors)
    {
        FrameCode = frameCode;
        DisplayName = displayName;
        MotorCount = motorCount;
        IsKnown = isKnown;
        Motors = motors;
    }

    public string FrameCode { get; }

    public string DisplayName { get; }

    public int MotorCount { get; }

    public bool IsKnown { get; }

    public IReadOnlyList<MotorPositionInfo> Motors { get; }

    public static readonly MotorLayoutInfo Unknown = new(
        "UNKNOWN",
        "배치 모름",
        0,
        false,
        Array.Empty<MotorPositionInfo>());
}

public static class MotorLayout
{
    /// <summary>
    /// From this protocol revision, quad X motors are numbered as in QuadXV8. MotorOutputMap.For
    /// uses the same threshold to decide whether a board output map applies.
    /// </summary>
    public const int QuadXRenumberedRevision = 8;

    public static MotorLayoutInfo DetermineLayout(int? frameClass, int? frameType)
        => DetermineLayout(frameClass, frameType, null);

    /// <summary>
    /// Frame class 1 is quad, 2 is hexa, and anything else is Unknown. Frame type 0 selects the
    /// plus table, and every other type falls through to X. For example, class 1, type 3, revision
    /// 8 returns QuadXV8, while the same frame with a null or lower revision returns QuadX.
    /// </summary>
    public static MotorLayoutInfo DetermineLayout(int? frameClass, int? frameType, int? protocolRevision)
    {
        if (frameClass is null || frameType is null) return MotorLayoutInfo.Unknown;
        var hexa = frameClass == 2;
        if (!hexa && frameClass != 1) return MotorLayoutInfo.Unknown;
        var plus = frameType == 0;
        if (!hexa && plus) return QuadPlus;
        // A null revision fails the pattern, so unknown firmware keeps the older quad X numbering.
        if (!hexa) return protocolRevision is >= QuadXRenumberedRevision ? QuadXV8 : QuadX;
        return plus ? HexaPlus : HexaX;
    }

    public static MotorLayoutInfo DetermineLayout(double? frameClass, double? frameType)
        => DetermineLayout(frameClass, frameType, null);

    public static MotorLayoutInfo DetermineLayout(double? frameClass, double? frameType, int? protocolRevision)
    {
        if (frameClass is null || frameType is null) return MotorLayoutInfo.Unknown;
        // Math.Round defaults to banker's rounding, so a frame class of 1.5 becomes 2 (hexa), and
        // 2.5 also becomes 2.
        return DetermineLayout((int)Math.Round(frameClass.Value), (int)Math.Round(frameType.Value), protocolRevision);
    }

    public static readonly MotorLayoutInfo QuadX = new(
        "QUAD_X",
        "쿼드 X",
        4,
        true,
        new[]
        {
            new MotorPositionInfo(1, "앞오른쪽", MotorRotation.Ccw, 0.6, 0.6),
            new MotorPositionInfo(2, "뒤왼쪽", MotorRotation.Ccw, -0.6, -0.6),
            new MotorPositionInfo(3, "앞왼쪽", MotorRotation.Cw, -0.6, 0.6),
            new MotorPositionInfo(4, "뒤오른쪽", MotorRotation.Cw, 0.6, -0.6),
        });

    /// <summary>
    /// Same code, name and positions as QuadX, but motors are numbered in turn around the frame,
    /// and each position keeps the spin direction it has in QuadX.
    /// </summary>
    public static readonly MotorLayoutInfo QuadXV8 = new(
        "QUAD_X",
        "쿼드 X",
        4,
        true,
        new[]
        {
            new MotorPositionInfo(1, "앞오른쪽", MotorRotation.Ccw, 0.6, 0.6),
            new MotorPositionInfo(2, "뒤오른쪽", MotorRotation.Cw, 0.6, -0.6),
            new MotorPositionInfo(3, "뒤왼쪽", MotorRotation.Ccw, -0.6, -0.6),
            new MotorPositionInfo(4, "앞왼쪽", MotorRotation.Cw, -0.6, 0.6),
        });

    public static readonly MotorLayoutInfo QuadPlus = new(
        "QUAD_+",
        "쿼드 +",
        4,
        true,
        new[]
        {
            new MotorPositionInfo(1, "오른쪽", MotorRotation.Ccw, 0.8, 0),
            new MotorPositionInfo(2, "왼쪽", MotorRotation.Ccw, -0.8, 0),
            new MotorPositionInfo(3, "앞", MotorRotation.Cw, 0, 0.8),
            new MotorPositionInfo(4, "뒤", MotorRotation.Cw, 0, -0.8),
        });

    public static readonly MotorLayoutInfo HexaX = new(
        "HEXA_X",
        "헥사 X",
        6,
        true,
        new[]
        {
            new MotorPositionInfo(1, "오른쪽", MotorRotation.Cw, 0.8, 0),
            new MotorPositionInfo(2, "왼쪽", MotorRotation.Ccw, -0.8, 0),
            new MotorPositionInfo(3, "앞왼쪽", MotorRotation.Cw, -0.5, 0.7),
            new MotorPositionInfo(4, "뒤오른쪽", MotorRotation.Ccw, 0.5, -0.7),
            new MotorPositionInfo(5, "앞오른쪽", MotorRotation.Ccw, 0.5, 0.7),
            new MotorPositionInfo(6, "뒤왼쪽", MotorRotation.Cw, -0.5, -0.7),
        });

    public static readonly MotorLayoutInfo HexaPlus = new(
        "HEXA_+",
        "헥사 +",
        6,
        true,
        new[]
        {
            new MotorPositionInfo(1, "앞", MotorRotation.Cw, 0, 0.8),
            new MotorPositionInfo(2, "뒤", MotorRotation.Ccw, 0, -0.8),
            new MotorPositionInfo(3, "뒤왼쪽", MotorRotation.Cw, -0.7, -0.4),
            new MotorPositionInfo(4, "앞오른쪽", MotorRotation.Ccw, 0.7, 0.4),
            new MotorPositionInfo(5, "앞왼쪽", MotorRotation.Ccw, -0.7, 0.4),
            new MotorPositionInfo(6, "뒤오른쪽", MotorRotation.Cw, 0.7, -0.4),
        });
}
