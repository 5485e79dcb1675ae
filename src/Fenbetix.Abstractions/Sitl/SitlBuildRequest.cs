namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// Parameters for the *build* step: compile ArduPilot SITL, optionally with the BMP581 and/or MMC5983 sensor options.
/// </summary>
/// <param name="FirmwareFolder">The SITL source folder inside the distro.</param>
/// <param name="Bmp581">Build with the BMP581 barometer option.</param>
/// <param name="Mmc5983">Build with the MMC5983 compass option.</param>
public sealed record SitlBuildRequest(string Distro, string FirmwareFolder, bool Bmp581, bool Mmc5983);
