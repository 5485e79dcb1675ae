using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.Link;

/// <summary>
/// MAVLink baud-rate auto-detection.
///
/// 1) candidate baud rates are tried in a defined order;
/// 2) for each candidate, listen for a valid MAVLink frame over a fixed window;
/// 3) the first candidate that receives a valid frame within the window wins.
/// If no candidate works, null is returned. If no candidate could be opened at all,
/// the last open failure is rethrown.
/// </summary>
public static class BaudProbe
{
    /// <summary>
    /// Per-candidate listen window.
    /// </summary>
    public static TimeSpan PerBaudWait { get; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Candidate baud rates in trial order.
    /// </summary>
    public static IReadOnlyList<int> Candidates { get; } =
        [460800, 115200, 500000, 921600, 420000, 400000, 576000, 57600, 230400, 1000000, 1870000, 38400, 19200, 9600];

    public const string AutoText = "자동";

    /// <summary>
    /// Null or blank text is never auto. Matches AutoText or "auto" in any case, ignoring
    /// surrounding whitespace.
    /// </summary>
    public static bool IsAuto(string? text)
    {
        var trimmed = text?.Trim();
        return trimmed is not null &&
               (trimmed == AutoText || trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the first candidate whose link yields a parseable MAVLink frame within the window,
    /// or null if none does. Progress reports each baud rate before it is tried.
    /// </summary>
    public static async Task<int?> DetectAsync(
        Func<int, CancellationToken, ValueTask<ILink>> open,
        IReadOnlyList<int>? candidates = null,
        IProgress<int>? progress = null,
        TimeSpan? perBaudWait = null,
        CancellationToken cancellationToken = default)
    {
        // An open failure is rethrown only when no candidate opened at all. Once any link has
        // opened, an exhausted list returns null.
        LinkOpenException? lastOpenFailure = null;
        var openAttempts = 0;

        foreach (var baudRate in candidates ?? Candidates)
        {
            // Cancellation is checked before each candidate, so no new port is opened after the
            // caller cancels.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(baudRate);

            ILink link;
            try
            {
                link = await open(baudRate, cancellationToken).ConfigureAwait(false);
            }
            catch (LinkOpenException ex)
            {
                // Only LinkOpenException skips to the next candidate; any other exception from
                // open propagates.
                lastOpenFailure = ex;
                continue;
            }

            openAttempts++;
            try
            {
                if (await SeesMavlinkAsync(link, perBaudWait ?? PerBaudWait, cancellationToken).ConfigureAwait(false))
                {
                    return baudRate;
                }
            }
            finally
            {
                // Runs on success, miss, cancellation and error, so each link is disposed before
                // the next candidate is opened.
                await link.DisposeAsync().ConfigureAwait(false);
            }
        }

        if (openAttempts == 0 && lastOpenFailure is not null)
        {
            throw lastOpenFailure;
        }

        return null;
    }

    private static async Task<bool> SeesMavlinkAsync(ILink link, TimeSpan wait, CancellationToken cancellationToken)
    {
        var parser = new MavlinkParser();
        var buffer = new byte[1024];

        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(wait);
        // This task finishes when the window expires or the caller cancels, whichever comes first.
        var timeout = Task.Delay(Timeout.Infinite, window.Token);

        while (!window.IsCancellationRequested)
        {
            Task<int> read = link.ReadAsync(buffer, window.Token).AsTask();
            if (await Task.WhenAny(read, timeout).ConfigureAwait(false) != read)
            {
                // The abandoned read may still fault later; observing its exception keeps it from
                // surfacing as unobserved.
                _ = read.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                break;
            }

            int count;
            try
            {
                count = await read.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException or ObjectDisposedException)
            {
                break;
            }

            // A zero-byte read is treated as end of stream and counts as a miss.
            if (count <= 0)
            {
                break;
            }

            // One complete valid frame is enough to accept the rate.
            if (parser.Push(buffer.AsSpan(0, count)).Count > 0)
            {
                return true;
            }
        }

        // Caller cancellation throws; window expiry only reports a miss.
        cancellationToken.ThrowIfCancellationRequested();
        return false;
    }
}
