using System.Collections.Generic;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.Outputs;

/// <summary>
/// The flight controller numbers its outputs and the boards number their motors,
/// and the two numbers do not always agree. The map is per board and applies only
/// from the frame revision that renumbered the quad motors.
/// </summary>
public static class MotorOutputMap
{
    /// <summary>xfc01: the output for each motor, in motor order 1→4.</summary>
    private static readonly int[] Xfc01 = [2, 1, 3, 4];

    /// <summary>Dock board: motors match outputs in order.</summary>
    private static readonly int[] Dock = [1, 2, 3, 4];

    /// <summary>
    /// The mapping for this attached board and this firmware's frame numbering, or
    /// <c>null</c> when it is not known.
    /// </summary>
    public static IReadOnlyList<int>? For(ushort? productId, int? protocolRevision)
    {
        // A map is given only for the renumbered quad frame. A missing or older revision gives
        // null, and labels then show bare output numbers.
        if (protocolRevision is not >= MotorLayout.QuadXRenumberedRevision) return null;

        // An unknown or missing product id also gives null.
        return productId switch
        {
            MavlinkPayloads.AutopilotVersion.ProductXfc01 => Xfc01,
            MavlinkPayloads.AutopilotVersion.ProductDock => Dock,
            _ => null,
        };
    }

    /// <summary>The motor number driven by an output, or null without a map.</summary>
    public static int? MotorForOutput(IReadOnlyList<int>? map, int output)
    {
        if (map is null) return null;
        // With Xfc01 [2, 1, 3, 4], output 1 sits at index 1, so it drives motor 2. An output that
        // is not in the map gives null.
        for (var i = 0; i < map.Count; i++)
            if (map[i] == output) return i + 1;
        return null;
    }

    /// <summary>
    /// "모터 2 (출력 1)" with a map, "출력 1" without one.
    /// </summary>
    public static string OutputLabel(IReadOnlyList<int>? map, int output) =>
        MotorForOutput(map, output) is { } motor
            ? $"모터 {motor} (출력 {output})"
            : $"출력 {output}";
}
