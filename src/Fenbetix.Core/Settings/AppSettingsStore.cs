using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenbetix.Core.Settings;

/// <summary>
/// Persists UI preferences as JSON under the user's own application-data
/// directory (%APPDATA%\xgcs\settings.json) — per-user state never belongs
/// in the install directory, which is read-only under Program Files.
/// Unreadable files fall back to defaults, a corrupt file is copied aside,
/// and every write replaces the whole document.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Load and Update share this gate, so on one store instance an Update's read, change and write
    /// never interleave with another Update or a Load.
    /// </summary>
    private readonly Lock _gate = new();

    public AppSettingsStore(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public static AppSettingsStore CreateDefault()
    {
        // SpecialFolderOption.Create makes the roaming application-data folder if it is missing;
        // the subfolder itself is only created by the first Update.
        var directory = System.IO.Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create),
            "fenbetix");
        return new AppSettingsStore(System.IO.Path.Combine(directory, "settings.json"));
    }

    public AppSettings Load()
    {
        lock (_gate)
        {
            return LoadCore();
        }
    }

    private AppSettings LoadCore()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return new AppSettings();
            }

            // A file holding only the JSON literal null deserializes to null and yields defaults
            // too.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Json)
                ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Preserve the broken file for inspection; the next save
            // replaces the original with fresh defaults.
            KeepCorruptCopy();
            return new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    private void KeepCorruptCopy()
    {
        try
        {
            File.Copy(Path, Path + ".bad", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Keeping the copy is best-effort.
        }
    }

    public void Update(Func<AppSettings, AppSettings> change)
    {
        lock (_gate)
        {
            var temporary = Path + ".tmp";
            try
            {
                // This reads inside the held gate so the change sees the latest saved state; a
                // corrupt or unreadable file hands the change fresh defaults.
                var updated = change(LoadCore());
                var directory = System.IO.Path.GetDirectoryName(Path);
                Directory.CreateDirectory(directory!);
                // Writing to a sibling temporary file and then moving it over the target means a
                // failed write leaves the previous settings file intact.
                File.WriteAllText(temporary, JsonSerializer.Serialize(updated, Json));
                File.Move(temporary, Path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The next save retries the whole document.
            }
            finally
            {
                // After a successful move the temporary file is already gone, and deleting a
                // missing file does not throw.
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    // An orphaned temporary file is harmless.
                }
            }
        }
    }
}
