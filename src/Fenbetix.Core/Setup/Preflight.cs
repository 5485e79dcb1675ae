/*
 * Defines the result of one preflight check and the snapshot of connection, arming, parameter and
 * telemetry state that checks read. Each check carries a status, and Glyph turns that status into
 * a one-character symbol.
 */
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Link;

namespace Fenbetix.Core.Setup;

public sealed record PreflightCheck(
    string Id,
    string Title,
    PreflightStatus Status,
    string Reason)
{
    public string Glyph => GlyphOf(Status);

    /// <summary>
    /// Any status other than Ok or Problem shows a dash.
    /// </summary>
    public static string GlyphOf(PreflightStatus status) => status switch
    {
        PreflightStatus.Ok => "✓",
        PreflightStatus.Problem => "!",
        _ => "—",
    };
}

public sealed record PreflightInputs
{
    public DateTimeOffset Now { get; init; }
    public bool IsConnected { get; init; }
    public LinkHealthState? LinkHealth { get; init; }
    public bool IsArmed { get; init; }
    public int? ProtocolRevision { get; init; }
    public bool HasParameters { get; init; }
    /// <summary>
    /// Both lookups default to returning null for every name, so an input left unset acts as having
    /// no values.
    /// </summary>
    public Func<string, double?> Parameter { get; init; } = _ => null;
    public Func<string, double?> Telemetry { get; init; } = _ => null;
    public FcStatusText? LatestPreArm { get; init; }
    public FcSystemStatus? SystemStatus { get; init; }
}
