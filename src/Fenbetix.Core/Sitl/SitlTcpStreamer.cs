using System.Net.Sockets;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// Opens MAVProxy's client-capable <c>tcpin:</c> stream and sends GPS frames with a monotonic 10 Hz
/// cadence. The listener may appear after X-GCS starts, so a failure is retried and reported as state
/// rather than tearing down the whole launch session.
/// </summary>
public sealed class SitlTcpStreamer : IAsyncDisposable
{
    /// <summary>Delay before retrying an unavailable stream listener.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly string _host;
    private readonly int _port;
    private readonly TimeSpan _period;
    private readonly Func<byte[]> _nextFrame;
    private readonly CancellationTokenSource _cancellation = new();
    private Task? _loop;
    private long _framesSent;
    private volatile bool _isConnected;
    private int _disposed;

    /// <param name="nextFrame">Returns the current GPS frame bytes immediately before each write.</param>
    public SitlTcpStreamer(string host, int port, TimeSpan period, Func<byte[]> nextFrame)
    {
        _host = host;
        _port = port;
        _period = period;
        _nextFrame = nextFrame;
    }

    /// <summary>Total frames delivered to the underlying stream write call.</summary>
    public long FramesSent => Interlocked.Read(ref _framesSent);

    /// <summary>Whether a TCP connection is currently established.</summary>
    public bool IsConnected => _isConnected;

    /// <summary>Reports connection changes; the reason is populated only for unexpected drops/failures.</summary>
    public event Action<bool, string?>? ConnectionChanged;

    public void Start()
    {
        // The ??= makes repeated Start calls reuse the loop already running instead of starting a
        // second writer.
        _loop ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_cancellation.IsCancellationRequested)
        {
            TcpClient? client = null;
            string? reason = null;
            try
            {
                // A fresh client is needed on every attempt because the finally block disposes the
                // previous one. NoDelay sends each small frame at once instead of holding it back
                // to coalesce with later writes.
                client = new TcpClient { NoDelay = true };
                await client.ConnectAsync(_host, _port, _cancellation.Token).ConfigureAwait(false);
                SetConnected(true, null);

                NetworkStream stream = client.GetStream();
                using PeriodicTimer timer = new(_period);
                // The first frame goes out one period after connecting, not immediately. Ticks
                // missed during a slow write are merged into one wait rather than queued, so a
                // stall is not followed by a burst.
                while (await timer.WaitForNextTickAsync(_cancellation.Token).ConfigureAwait(false))
                {
                    // The frame is fetched per write so each send carries the newest state, not
                    // one captured at connect time.
                    byte[] frame = _nextFrame();
                    await stream.WriteAsync(frame, _cancellation.Token).ConfigureAwait(false);
                    // Counted only after the write completes, so a write that throws is not
                    // included.
                    Interlocked.Increment(ref _framesSent);
                }
            }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
            {
                // The finally block still disposes the client on this path.
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
            {
                reason = ex.Message;
            }
            finally
            {
                client?.Dispose();
            }

            // A failed connect while already disconnected raises no event, because SetConnected
            // only reports transitions. Repeated failures while the listener is absent therefore
            // stay silent.
            SetConnected(false, reason);
            try
            {
                await Task.Delay(RetryDelay, _cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void SetConnected(bool connected, string? reason)
    {
        // A repeated state with no reason is a no-op.
        if (_isConnected == connected && reason is null)
        {
            return;
        }

        // A reason alone never raises the event; only a change of state does.
        bool transitioned = _isConnected != connected;
        _isConnected = connected;
        if (transitioned)
        {
            ConnectionChanged?.Invoke(connected, reason);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first of several concurrent calls run the shutdown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first unblocks the connect, timer or retry delay the loop is awaiting, so the
        // await below can finish.
        await _cancellation.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after the loop has ended, because the loop reads this token until it
        // exits.
        _cancellation.Dispose();
    }
}
