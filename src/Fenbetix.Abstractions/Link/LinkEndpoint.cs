namespace Fenbetix.Abstractions.Link;

/// <summary>
/// A discoverable endpoint a link can be opened on, as offered by an <see cref="ILinkFactory.DiscoverAsync"/> call.
/// `Target` is whatever the backend needs to reopen this endpoint later (e.g. a serial port name or a `host:port`
/// string). Treat it as opaque outside the backend that produced it.
/// </summary>
/// <param name="Kind">Which transport this endpoint is on.</param>
/// <param name="Target">Transport-specific address/id, opaque to anything but the backend that produced it.</param>
/// <param name="BaudRate">Line speed, for <see cref="LinkKind.Serial"/>; irrelevant (conventionally `0`) for other kinds.</param>
/// <param name="DisplayName">Human-readable name for the UI.</param>
/// <param name="Description">Disambiguating product descriptor for <see cref="LinkKind.Serial"/> endpoints, or `null`
/// for non-serial kinds and when no descriptor could be composed.</param>
/// <param name="Role">OS-derived serial-port role hint. Non-serial kinds leave it <see cref="SerialPortRole.Unknown"/>.</param>
/// <param name="DeviceSerial">Stable per-device serial for <see cref="LinkKind.Serial"/> endpoints, or `null` when no
/// stable per-device id is available.</param>
/// <param name="FixedBaudRate">When non-null, the endpoint is a known fixed-line serial port running at this speed.
/// `null` on every ordinary endpoint.</param>
/// <param name="MavlinkOnly">Whether the endpoint is hardware known to speak only MAVLink.</param>
public sealed record LinkEndpoint(
    LinkKind Kind,
    string Target,
    int BaudRate,
    string DisplayName,
    string? Description = null,
    SerialPortRole Role = SerialPortRole.Unknown,
    string? DeviceSerial = null,
    int? FixedBaudRate = null,
    bool MavlinkOnly = false)
{
    /// <summary>The row/log label: the endpoint's <see cref="DisplayName"/>.</summary>
    public override string ToString() => DisplayName;
}
