namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// Parameters for the *import* step: bring the ArduPilot source from a clone on the Windows drive into a folder inside the WSL distro.
/// </summary>
/// <param name="WindowsClonePath">Where the Windows-drive clone lives.</param>
/// <param name="GitRef">Branch, tag, or sha to check out; null/blank keeps the default branch.</param>
/// <param name="WslFolder">The ArduPilot SITL source folder inside the distro.</param>
public sealed record SitlImportRequest(string Distro, string WindowsClonePath, string? GitRef, string WslFolder);
