namespace Fenbetix.Abstractions.Device;

/// <summary>
/// A snapshot of the device's Wi-Fi / battery / charging state. A platform that can't answer reports `null` for the
/// levels it can't read.
/// </summary>
/// <param name="WifiLevel">Wi-Fi signal strength (0-3 bars), or `null` when unavailable.</param>
/// <param name="BatteryPercent">Device battery percentage (0-100), or `null` when unavailable.</param>
/// <param name="IsCharging">Whether the device battery is currently charging.</param>
public sealed record DeviceStatus(int? WifiLevel, int? BatteryPercent, bool IsCharging);

/// <summary>
/// Reads the device's <see cref="DeviceStatus"/> synchronously.
/// </summary>
public interface IDeviceStatusSource
{
    /// <summary>Reads the current device status, returning whatever could be read.</summary>
    public DeviceStatus Read();
}
