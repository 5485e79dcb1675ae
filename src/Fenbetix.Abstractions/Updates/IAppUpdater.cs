/*
 * Contract for downloading app updates with integer progress and applying them either immediately
 * with a restart or at exit.
 */
namespace Fenbetix.Abstractions.Updates;

public interface IAppUpdater
{
    bool IsSupported { get; }

    string CurrentVersion { get; }

    Task<string> DownloadLatestAsync(IProgress<int> progress, CancellationToken cancellationToken);

    void ApplyAndRestart();

    void ApplyOnExit();

    /// <summary>
    /// Implementers that do not override this default report false.
    /// </summary>
    bool RequiresUserInstall => false;
}
