/*
 * Wraps an ILink as a text console. Start launches a single background loop that reads up to 1024
 * bytes at a time, decodes them with a stateful UTF-8 decoder and raises each non-empty chunk
 * through TextReceived. SendLineAsync writes UTF-8 text followed by a newline. The loop stops on a
 * zero-byte read or an I/O, socket or disposal error and then raises Closed with a reason, but
 * cancellation returns without raising it.
 */
using System.Net.Sockets;
using System.Text;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Sitl;

/// <summary>
/// Line-oriented text console over an <c>ILink</c>. Received bytes are decoded as UTF-8 and raised
/// as text chunks in receipt order.
/// </summary>
public sealed class TextConsoleClient : IAsyncDisposable
{
    private readonly ILink _link;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Kept as a field so a multi-byte character split across two reads is held until its remaining
    /// bytes arrive, instead of being decoded per read.
    /// </summary>
    private readonly Decoder _decoder = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetDecoder();
    private Task? _readLoop;

    public TextConsoleClient(ILink link)
    {
        _link = link;
    }

    /// <summary>Decoded text chunks in receipt order.</summary>
    public event Action<string>? TextReceived;

    /// <summary>
    /// Raised on an unexpected close/failure. A user-initiated disposal does not emit this event.
    /// </summary>
    public event Action<string?>? Closed;

    public string Description => _link.Description;

    public void Start()
    {
        // The ??= means repeated Start calls reuse the first loop.
        _readLoop ??= Task.Run(ReadLoopAsync);
    }

    public async Task SendLineAsync(string line, CancellationToken cancellationToken)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await _link.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    private async Task ReadLoopAsync()
    {
        byte[] buffer = new byte[1024];
        // Sized by GetMaxCharCount so a full 1024-byte read, plus any bytes the decoder carried
        // over, fits in one decode.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        string? reason = null;
        try
        {
            while (!_cancellation.IsCancellationRequested)
            {
                int read = await _link.ReadAsync(buffer, _cancellation.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    reason = "SITL이 콘솔 연결을 닫았습니다.";
                    break;
                }

                int count = _decoder.GetChars(buffer, 0, read, chars, 0);
                // Count is zero when a read ends mid-character, e.g. a single lead byte of a
                // three-byte character.
                if (count > 0)
                {
                    TextReceived?.Invoke(new string(chars, 0, count));
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            // Disposal disposes the link, which can fault a pending read, so such errors after
            // cancellation are treated as a requested close and Closed is not raised.
            if (_cancellation.IsCancellationRequested)
            {
                return;
            }

            reason = "콘솔 연결이 끊겼습니다: " + ex.Message;
        }

        Closed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop's error handler sees the request, then dispose the link to end
        // a blocked read.
        await _cancellation.CancelAsync().ConfigureAwait(false);
        await _link.DisposeAsync().ConfigureAwait(false);
        if (_readLoop is not null)
        {
            try
            {
                await _readLoop.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
            }
        }

        _cancellation.Dispose();
    }
}
