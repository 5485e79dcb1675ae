using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Fenbetix.Core.Net;

/// <summary>
/// A connect callback for <see cref="SocketsHttpHandler"/> that falls back to a
/// pinned address when DNS reports that a host does not exist.
///
/// Only the connect phase is touched. Failures after the connection is made —
/// TLS, an HTTP error, a truncated body — stay on the normal path.
/// </summary>
public sealed class FallbackAddressConnector
{
    private readonly IReadOnlyDictionary<string, IPAddress> _fallbacks;

    /// <summary>
    /// The dictionary's comparer decides host matching; Zalnorel uses OrdinalIgnoreCase, so host
    /// case does not matter.
    /// </summary>
    public FallbackAddressConnector(IReadOnlyDictionary<string, IPAddress> fallbacks) =>
        _fallbacks = fallbacks;

    /// <summary>True when the most recent connection needed the pinned address.</summary>
    public bool LastUsedFallback { get; private set; }

    /// <summary>
    /// LastUsedFallback is one field per instance, so with concurrent connections it reflects
    /// whichever resolution set it last.
    /// </summary>
    public async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var endPoint = context.DnsEndPoint;
        IPAddress[]? addresses;

        try
        {
            addresses = await Dns.GetHostAddressesAsync(endPoint.Host, cancellationToken);
            // Set false only once DNS answers; a resolution failure with no pin rethrows and
            // leaves the previous value.
            LastUsedFallback = false;
        }
        catch (SocketException ex) when (IsNameNotFound(ex) && _fallbacks.TryGetValue(endPoint.Host, out var pinned))
        {
            // Only "no such host" becomes an address here; any other resolution
            // failure is rethrown as it was.
            addresses = new[] { pinned };
            LastUsedFallback = true;
        }

        // An empty answer for a pinned host is treated the same way.
        if (addresses.Length == 0 && _fallbacks.TryGetValue(endPoint.Host, out var empty))
        {
            addresses = new[] { empty };
            LastUsedFallback = true;
        }

        // NoDelay turns off Nagle batching on this socket.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(addresses, endPoint.Port, cancellationToken);
            // The stream owns the socket, so disposing the stream closes the connection.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // On a connect failure or cancellation no stream owns the socket yet, so it is
            // disposed here before rethrowing.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>"No such host" — the only resolution outcome that may be answered
    /// from the fallback.</summary>
    private static bool IsNameNotFound(SocketException ex) =>
        ex.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain
            or SocketError.NoData;

    /// <summary>
    /// A handler wired for this policy. Callers may start from their own and set
    /// ConnectCallback afterwards; this exists so the common case is one call.
    /// </summary>
    public SocketsHttpHandler CreateHandler() => new()
    {
        ConnectCallback = ConnectAsync,
        AutomaticDecompression = DecompressionMethods.All,
        PooledConnectionLifetime = System.TimeSpan.FromMinutes(2),
    };

    /// <summary>
    /// The update host and its pinned address.
    /// </summary>
    public static FallbackAddressConnector Zalnorel { get; } = new(
        new Dictionary<string, IPAddress>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["updates.example"] = IPAddress.Parse("203.0.113.10"),
        });
}
