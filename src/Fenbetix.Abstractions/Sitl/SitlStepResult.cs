namespace Fenbetix.Abstractions.Sitl;

/// <summary>
/// A zero exit code alone is not success; Error must also be null.
/// </summary>
public sealed record SitlStepResult(int ExitCode, string? Error)
{
    /// <summary>
    /// True when the step exited with code zero and reported no error.
    /// </summary>
    public bool Succeeded => ExitCode == 0 && Error is null;
}
