using System.Net.Sockets;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// Waits for SITL to listen <i>before</i> X-GCS connects its own MAVLink link. MAVProxy does not
/// accept unlimited TCP connections, so the order matters: SITL, stream, console, then GCS.
/// </summary>
public static class TcpPortProbe
{
    /// <summary>Delay between failed connection attempts; cancellation shortens it immediately.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMilliseconds(250);

    /// <param name="giveUp">Evaluated before each attempt so a caller can cancel on process exit.</param>
    public static async Task<bool> WaitUntilAcceptingAsync(
        string host, int port, TimeSpan timeout, Func<bool>? giveUp, CancellationToken cancellationToken)
    {
        // The deadline is checked only before each attempt. A zero timeout returns false without
        // trying, and the last attempt can run up to its 1 s cap past the deadline.
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A give-up returns false, the same result as a timeout.
            if (giveUp?.Invoke() == true)
            {
                return false;
            }

            using TcpClient client = new();
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Caps a connect that is neither accepted nor refused, so a single stalled attempt
            // cannot use up the whole timeout.
            attempt.CancelAfter(TimeSpan.FromSeconds(1));
            try
            {
                await client.ConnectAsync(host, port, attempt.Token).ConfigureAwait(false);
                // The probe connection is closed by the using declaration right away; it only
                // shows that the port accepts.
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // individual connect attempt timed out; retry until the overall timeout
            }
            catch (SocketException)
            {
                // refused while SITL is still starting
            }

            // Cancelling the caller's token throws here rather than returning false.
            await Task.Delay(RetryInterval, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }
}
