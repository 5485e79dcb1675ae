/*
 * Shows Avalonia storage-provider pickers to save text, open text and choose a folder, each
 * attached to the window that the delegate returns at the moment of the call. Every method first
 * resolves that window and throws if it is null, returns null when the user cancels, and otherwise
 * reads or writes the picked item as UTF-8.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Fenbetix.Abstractions.Files;

namespace Fenbetix.Services;

/// <summary>
/// Avalonia의 파일 대화상자(<see cref="IStorageProvider"/>)로 저장·열기·폴더 선택을 구현한다.
/// </summary>
/// <remarks>
/// 대화상자가 속할 창은 지연 조회로 받는다(생성 시점에는 창이 아직 없을 수 있다).
/// </remarks>
public sealed class AvaloniaFileDialogs : IFileDialogs
{
    /// <summary>
    /// Called on every dialog request rather than once in the constructor, so the window may be
    /// created after this object.
    /// </summary>
    private readonly Func<TopLevel> _topLevel;

    /// <summary>컨스트럭터.</summary>
    public AvaloniaFileDialogs(Func<TopLevel> topLevel) => _topLevel = topLevel;

    /// <inheritdoc />
    public async Task<string?> SaveTextAsync(
        string title,
        string suggestedFileName,
        string fileTypeName,
        string extension,
        string content,
        CancellationToken cancellationToken)
    {
        TopLevel view = _topLevel()
            ?? throw new InvalidOperationException("파일 대화상자를 붙일 창이 아직 없습니다.");
        // For extension ".txt" the default extension becomes "txt" and the first filter pattern
        // becomes "*.txt". A second filter always allows any file. A null result means the dialog
        // was dismissed.
        IStorageFile? file = await view.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension.TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(fileTypeName) { Patterns = [$"*{extension}"] },
                new FilePickerFileType("모든 파일") { Patterns = ["*"] },
            ],
        });
        if (file is null)
        {
            return null; // 취소
        }

        await using Stream stream = await file.OpenWriteAsync();
        // Clears any existing content first, so saving shorter text over a longer file leaves no
        // old bytes at the end. Streams that cannot seek are written as they are returned.
        if (stream.CanSeek)
        {
            stream.SetLength(0);
        }
        // Uses an encoder without a byte order mark, so the file starts directly with the text.
        byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(content);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        // Returns only the picked item's name, not a full path.
        return file.Name;
    }

    /// <inheritdoc />
    public async Task<(string FileName, string Content)?> OpenTextAsync(
        string title,
        string fileTypeName,
        string extension,
        CancellationToken cancellationToken)
    {
        TopLevel view = _topLevel()
            ?? throw new InvalidOperationException("파일 대화상자를 붙일 창이 아직 없습니다.");
        IReadOnlyList<IStorageFile> files = await view.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(fileTypeName) { Patterns = [$"*{extension}"] },
                new FilePickerFileType("모든 파일") { Patterns = ["*"] },
            ],
        });
        if (files.Count == 0)
        {
            return null; // 취소
        }

        // A byte order mark, if present, decides the encoding. Otherwise the bytes are read as
        // UTF-8.
        await using Stream stream = await files[0].OpenReadAsync();
        using StreamReader reader = new(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string content = await reader.ReadToEndAsync(cancellationToken);
        return (files[0].Name, content);
    }

    /// <inheritdoc />
    public async Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken)
    {
        TopLevel view = _topLevel()
            ?? throw new InvalidOperationException("파일 대화상자를 붙일 창이 아직 없습니다.");
        if (!view.StorageProvider.CanPickFolder)
        {
            return null; // 폴더 선택을 지원하지 않는 플랫폼
        }

        IReadOnlyList<IStorageFolder> folders = await view.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        if (folders.Count == 0)
        {
            return null; // 취소
        }

        // Null here also means the chosen folder has no local file-system path.
        return folders[0].TryGetLocalPath();
    }
}
