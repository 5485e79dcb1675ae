/*
 * Wraps a TCP connection as an ILink for MAVLink traffic. ConnectAsync ties the caller's token to
 * a connect timeout, disables Nagle, and turns timeouts, socket errors and bad addresses into
 * LinkOpenException, disposing the client on failure. After that, reads and writes go straight to
 * the client's network stream.
 */
using System.Net.Sockets;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Link;

/// <summary>
/// MAVLink over TCP 링크 — SITL 등 시뮬레이터의 MAVLink TCP 포트에 연결한다.
/// 연결 타임아웃은 기본 5초다.
/// </summary>
public sealed class TcpLink : ILink
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    /// <summary>연결 완료까지 기다리는 시간(만료 시 LinkOpenException)</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private TcpLink(TcpClient client, string description)
    {
        _client = client;
        _stream = client.GetStream();
        Description = description;
    }

    public string Description { get; }

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, so a peer that dropped may still
    /// read as open until a read or write fails.
    /// </summary>
    public bool IsOpen => _client.Connected;

    /// <summary>MAVLink 포트에 TCP 연결. 실제 연결 실패는 LinkOpenException 으로 번역한다(ConnectTimeout).</summary>
    public static async ValueTask<TcpLink> ConnectAsync(string host, int port, CancellationToken cancellationToken)
    {
        return await ConnectAsync(host, port, ConnectTimeout, cancellationToken);
    }

    /// <summary>연결 완료 대기 상한을 지정하는 변형(테스트·설정에서 쓴다)</summary>
    public static async ValueTask<TcpLink> ConnectAsync(
        string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // 연결에 실패하면 finally 에서 클라이언트를 해제한다
        var client = new TcpClient();
        var succeeded = false;
        try
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Cancelling the linked source after the timeout lets either the timeout or the
            // caller's token stop the connect; the catch filter below tells the two apart.
            timeoutSource.CancelAfter(timeout);
            // Disabling Nagle sends small MAVLink frames at once instead of batching them.
            client.NoDelay = true;
            await client.ConnectAsync(host, port, timeoutSource.Token);
            succeeded = true;
            return new TcpLink(client, $"{host}:{port}");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired; a cancellation by the caller passes through
            // unchanged as OperationCanceledException.
            throw new LinkOpenException(
                $"{host}:{port} 연결 시간 초과({timeout.TotalSeconds:0}초). 주소와 포트, 방화벽, " +
                "SITL 실행 여부를 확인하세요.");
        }
        catch (SocketException ex)
        {
            throw new LinkOpenException(
                $"{host}:{port}에 연결하지 못했습니다. SITL이 실행 중인지, 포트가 MAVLink 포트" +
                "(base_port + 0)인지 확인하세요.", ex);
        }
        catch (ArgumentException ex)
        {
            throw new LinkOpenException($"연결 주소가 올바르지 않습니다({host}:{port}): {ex.Message}", ex);
        }
        finally
        {
            if (!succeeded)
            {
                client.Dispose();
            }
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // A result of 0 means the peer closed the connection.
        return await _stream.ReadAsync(buffer, cancellationToken);
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await _stream.WriteAsync(data, cancellationToken);
        // Flushing after each write pushes every frame out before the call returns.
        await _stream.FlushAsync(cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
