/*
 * Turns byte counts, elapsed times and speeds into numbers and invariant-culture display strings
 * for a log transfer. CalculateSpeed feeds EstimateRemainingDuration, whose nullable result
 * FormatRemainingDuration renders, while the other formatters stand alone.
 */
using System;
using System.Globalization;

namespace Fenbetix.Core.Logs;

/// <summary>
/// Log transfer time estimator.
///
/// Uses a conservative default estimate of 7 KB/s.
/// </summary>
public static class LogTransferEstimator
{
    /// <summary>
    /// 7 × 1024 bytes per second.
    /// </summary>
    public const double DefaultSpeedBytesPerSec = 7168;

    public static string FormatSizeKb(long bytes)
    {
        // Negative sizes show as 0.0 KB. For example, 1536 bytes gives "1.5 KB".
        var kb = Math.Max(0, bytes) / 1024.0;
        return string.Create(CultureInfo.InvariantCulture, $"{kb:F1} KB");
    }

    public static string FormatEstimatedDuration(long sizeBytes, double speedBytesPerSec = DefaultSpeedBytesPerSec)
    {
        if (sizeBytes <= 0 || speedBytesPerSec <= 0)
        {
            return "약 0초";
        }

        // Rounds up, so any partial second counts in full. For example, 100000 bytes at 7168 B/s
        // is 13.95 s, giving 14 s. 500000 bytes is 69.75 s, giving 70 s, which shows as 1 minute
        // 10 seconds.
        var seconds = (long)Math.Ceiling(sizeBytes / speedBytesPerSec);
        var minutes = seconds / 60;
        var remainingSeconds = seconds % 60;

        if (minutes <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"약 {remainingSeconds}초");
        }

        return string.Create(CultureInfo.InvariantCulture, $"약 {minutes}분 {remainingSeconds}초");
    }

    public static double CalculateSpeed(long receivedBytes, TimeSpan elapsed)
    {
        if (receivedBytes <= 0 || elapsed.TotalSeconds <= 0)
        {
            return 0;
        }

        return receivedBytes / elapsed.TotalSeconds;
    }

    public static TimeSpan? EstimateRemainingDuration(long receivedBytes, long totalBytes, TimeSpan elapsed)
    {
        // An unknown total (zero or negative) or a finished transfer reports zero remaining rather
        // than null.
        if (totalBytes <= 0 || receivedBytes >= totalBytes)
        {
            return TimeSpan.Zero;
        }

        // Null means there is not yet enough data. The first half second is skipped so an early
        // burst does not skew the speed.
        if (receivedBytes <= 0 || elapsed.TotalSeconds < 0.5)
        {
            return null;
        }

        var speed = CalculateSpeed(receivedBytes, elapsed);
        if (speed <= 0)
        {
            return null;
        }

        // Assumes the average speed so far holds. For example, 50000 of 200000 bytes in 10 s is
        // 5000 B/s, leaving 150000 / 5000 = 30 s.
        var remainingSeconds = Math.Ceiling((totalBytes - receivedBytes) / speed);
        return TimeSpan.FromSeconds(Math.Max(0, remainingSeconds));
    }

    public static string FormatRemainingDuration(TimeSpan? remaining)
    {
        // A null estimate renders as fixed placeholder text instead of a time.
        if (remaining is not { } value)
        {
            return "계산 중…";
        }

        var seconds = Math.Max(0, (long)Math.Ceiling(value.TotalSeconds));
        var minutes = seconds / 60;
        var remainingSeconds = seconds % 60;

        if (minutes <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"약 {remainingSeconds}초");
        }

        return string.Create(CultureInfo.InvariantCulture, $"약 {minutes}분 {remainingSeconds}초");
    }

    public static string FormatElapsedDuration(TimeSpan elapsed)
    {
        // Truncates instead of rounding up as the remaining-time text does, so 59.9 s shows as 59
        // seconds.
        var totalSeconds = Math.Max(0, (long)elapsed.TotalSeconds);
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;

        if (minutes <= 0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{seconds}초");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{minutes}분 {seconds}초");
    }

    public static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec <= 0)
        {
            return "0 B/s";
        }

        // Units step at 1024 and 1024²: 1536 B/s gives "1.5 KB/s", and 1000 B/s stays "1000 B/s".
        if (bytesPerSec >= 1024.0 * 1024.0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytesPerSec / (1024.0 * 1024.0):F1} MB/s");
        }

        if (bytesPerSec >= 1024.0)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bytesPerSec / 1024.0:F1} KB/s");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{bytesPerSec:F0} B/s");
    }

    public static double CalculateProgressFraction(long receivedBytes, long totalBytes)
    {
        if (totalBytes <= 0 || receivedBytes <= 0)
        {
            return 0;
        }

        // Clamped so overshooting totals never exceed 1.
        return Math.Clamp((double)receivedBytes / totalBytes, 0, 1);
    }

    public static string FormatProgressPercent(double fraction)
    {
        // Expects a fraction in 0..1. For example, 0.1234 gives "12.3%".
        return string.Create(CultureInfo.InvariantCulture, $"{fraction * 100:F1}%");
    }

    /// <summary>
    /// Binary transfer progress display string in KB.
    /// </summary>
    public static string FormatProgressBytes(long receivedBytes, long totalBytes)
    {
        return FormatSizeKb(receivedBytes) + " / " + FormatSizeKb(totalBytes);
    }
}
