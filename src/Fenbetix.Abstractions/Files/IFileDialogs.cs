namespace Fenbetix.Abstractions.Files;

/// <summary>
/// The host-scoped boundary for native file pickers — save/open/folder, one implementation per client.
/// </summary>
public interface IFileDialogs
{
    /// <summary>
    /// Shows the native save dialog and, on confirmation, writes <paramref name="content"/> to the chosen path.
    /// Returns the saved path, or `null` when the pilot cancelled.
    /// </summary>
    /// <param name="title">Dialog title (e.g. `"Export Map"`).</param>
    /// <param name="suggestedFileName">Default file name shown in the dialog.</param>
    /// <param name="fileTypeName">Human label for the one filter, e.g. `"GeoJSON"`.</param>
    /// <param name="extension">Bare extension, no dot.</param>
    /// <param name="content">The document text to write.</param>
    /// <param name="cancellationToken">Caller cancellation.</param>
    public Task<string?> SaveTextAsync(string title, string suggestedFileName, string fileTypeName, string extension, string content, CancellationToken cancellationToken);

    /// <summary>
    /// Shows the native open dialog and, on confirmation, reads the chosen text file. Returns the picked file's
    /// name and its text, or `null` when the pilot cancelled.
    /// </summary>
    /// <param name="title">Dialog title (e.g. `"Import Map"`).</param>
    /// <param name="fileTypeName">Human label for the one filter, e.g. `"GeoJSON"`.</param>
    /// <param name="extension">Bare extension, no dot.</param>
    /// <param name="cancellationToken">Caller cancellation.</param>
    public Task<(string FileName, string Content)?> OpenTextAsync(string title, string fileTypeName, string extension, CancellationToken cancellationToken);

    /// <summary>
    /// Shows the native folder picker and returns the chosen folder's path, or `null` when the pilot cancelled.
    /// </summary>
    /// <param name="title">Dialog title (e.g. `"Export Video"`).</param>
    /// <param name="cancellationToken">Caller cancellation.</param>
    public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken);
}
