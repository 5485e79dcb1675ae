using System.Net;
using System.Net.Sockets;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Link;

/// <summary>
/// MAVLink over UDP 링크 — 로컬 포트(기본 14550)에서 기다리고, 마지막으로 보내온 쪽에 답한다.
/// 아직 아무도 보내오지 않았으면 쓰기는 버린다(비행체가 먼저 HEARTBEAT를 보낸다).
/// </summary>
public sealed class UdpLink : ILink
{
    private readonly UdpClient _client;
    /// <summary>
    /// Null until the first datagram arrives. After that it is replaced on every read, so replies
    /// go to the latest sender.
    /// </summary>
    private IPEndPoint? _remote;

    private UdpLink(UdpClient client, string description)
    {
        _client = client;
        Description = description;
    }

    public string Description { get; }

    public bool IsOpen => _client.Client is not null;

    /// <summary>로컬 UDP 포트를 연다. 포트가 사용 중이면 LinkOpenException.</summary>
    public static UdpLink Listen(int port)
    {
        try
        {
            // Binds on all local interfaces.
            return new UdpLink(new UdpClient(new IPEndPoint(IPAddress.Any, port)), $"UDP :{port}");
        }
        catch (SocketException ex)
        {
            throw new LinkOpenException($"UDP 포트 {port}를 열지 못했습니다. 다른 프로그램이 쓰고 있는지 확인하세요.", ex);
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var result = await _client.ReceiveAsync(cancellationToken);
        _remote = result.RemoteEndPoint;
        // A datagram longer than the buffer is cut. The excess is not returned by a later read.
        var count = Math.Min(buffer.Length, result.Buffer.Length);
        result.Buffer.AsMemory(0, count).CopyTo(buffer);
        return count;
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        // Writes before any peer has sent anything are dropped without error.
        if (_remote is { } remote)
            await _client.SendAsync(data, remote, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
