/*
 * Immutable record of one channel reading with its unit and receive timestamp.
 */
namespace Fenbetix.Abstractions.Telemetry;

public sealed record TelemetrySample(string Channel, double Value, string Unit, DateTimeOffset ReceivedAt);
