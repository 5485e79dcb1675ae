namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// The SITL simulator run request: parameters for the *sim* step.
/// </summary>
/// <param name="Distro">The WSL distro to run in.</param>
/// <param name="FirmwareFolder">The ArduPilot SITL source folder to run.</param>
/// <param name="BasePort">The base port for the SITL instance.</param>
/// <param name="DurationSeconds">How long the run lasts, in seconds.</param>
public sealed record SitlRunRequest(string? Distro, string? FirmwareFolder, int BasePort, int DurationSeconds, IReadOnlyList<KeyValuePair<string, string>>? Environment);
