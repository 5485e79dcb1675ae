/*
 * Maps four connection and vehicle flags to one ConnectionStatusKind, with no state of its own, so
 * the same inputs always give the same result.
 */
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Link;

/// <summary>
/// Pure connection/vehicle state judgment.
/// </summary>
public static class ConnectionStatusJudge
{
    public static ConnectionStatusKind Determine(
        bool isConnected,
        bool isVehicleAlive,
        bool isReconnecting,
        bool isArmed)
    {
        // Checks run in priority order: reconnecting beats disconnected, and Armed only applies
        // once the link is up and the vehicle answers. For example, connected, alive and armed
        // gives Armed, while connected, not alive and armed gives NoResponse.
        if (isReconnecting) return ConnectionStatusKind.Reconnecting;
        if (!isConnected) return ConnectionStatusKind.Disconnected;
        if (!isVehicleAlive) return ConnectionStatusKind.NoResponse;
        if (isArmed) return ConnectionStatusKind.Armed;
        return ConnectionStatusKind.Connected;
    }
}
