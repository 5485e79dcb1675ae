/*
 * Builds log file names from an id and a timestamp, and finds a path in a directory that no
 * existing file occupies by adding a numeric suffix.
 */
using System;
using System.IO;

namespace Fenbetix.Core.Logs;

public static class LogFileNaming
{
    public const string Extension = ".bin";

    public static string GenerateFileName(int id, DateTimeOffset time)
    {
        return $"fpgafc-log-{id}-{time:yyyyMMdd-HHmmss}{Extension}";
    }

    public static string ResolveUniqueFilePath(
        string directory,
        int id,
        DateTimeOffset time,
        Func<string, bool>? fileExists = null)
    {
        // Any predicate can stand in for File.Exists, so the search can run without touching the
        // disk.
        fileExists ??= File.Exists;

        var baseName = $"fpgafc-log-{id}-{time:yyyyMMdd-HHmmss}";
        var firstCandidate = Path.Combine(directory, baseName + Extension);
        if (!fileExists(firstCandidate))
        {
            return firstCandidate;
        }

        // Suffixes start at 2, so the unsuffixed name counts as the first. If the base name and -2
        // both exist, the result is the -3 name. The loop keeps going for as long as the predicate
        // reports a match.
        var suffix = 2;
        while (true)
        {
            var candidatePath = Path.Combine(directory, $"{baseName}-{suffix}{Extension}");
            if (!fileExists(candidatePath))
            {
                return candidatePath;
            }

            suffix++;
        }
    }
}
