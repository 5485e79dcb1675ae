/*
 * Creates desktop links. Discovery reports serial ports only, merging the OS port list with
 * existing paths named in an environment variable. Opening dispatches on the endpoint kind to
 * SerialLink, TcpLink or UdpLink. Discovered endpoints carry baud rate 0, which SerialLink.Open
 * turns into 115200.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.Link;

namespace Fenbetix.Desktop;

/// <summary>
/// 데스크톱 링크 팩토리: 시리얼(System.IO.Ports), TCP, UDP.
/// 시리얼 목록은 운영체제가 알려 주는 포트에 환경 변수 <c>FENBETIX_SERIAL_PORTS</c>(경로 목록, ':' 또는 ';'로 구분)가
/// 가리키는 포트를 더한다 — 가상 터미널처럼 운영체제 목록에 없는 포트를 쓰기 위해서다.
/// </summary>
public sealed class DesktopLinkFactory : ILinkFactory
{
    public const string ExtraPortsVariable = "FENBETIX_SERIAL_PORTS";

    public bool Supports(LinkKind kind) => kind is LinkKind.Serial or LinkKind.Tcp or LinkKind.Udp;

    public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken)
    {
        var names = new List<string>();
        // A port-enumeration failure of these three kinds leaves the OS list empty instead of
        // failing discovery.
        try { names.AddRange(SerialPort.GetPortNames()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        var extra = Environment.GetEnvironmentVariable(ExtraPortsVariable);
        if (!string.IsNullOrWhiteSpace(extra))
            names.AddRange(extra.Split([':', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(File.Exists));
        // Duplicates between the two sources collapse, and the list is sorted ordinally.
        IReadOnlyList<LinkEndpoint> endpoints = names.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(name => new LinkEndpoint(LinkKind.Serial, name, 0, name)).ToList();
        return ValueTask.FromResult(endpoints);
    }

    public async ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken)
    {
        switch (endpoint.Kind)
        {
            case LinkKind.Serial:
                return SerialLink.Open(endpoint.Target, endpoint.BaudRate);
            case LinkKind.Tcp:
                // The target is host:port, split at the last colon; everything before that colon
                // is the host.
                var colon = endpoint.Target.LastIndexOf(':');
                return await TcpLink.ConnectAsync(endpoint.Target[..colon], int.Parse(endpoint.Target[(colon + 1)..]), cancellationToken);
            case LinkKind.Udp:
                // UDP only listens locally; the port is the text after the last colon, or the
                // whole target if it has none.
                return UdpLink.Listen(int.Parse(endpoint.Target.Split(':')[^1]));
            default:
                throw new LinkOpenException($"지원하지 않는 링크 종류입니다: {endpoint.Kind}");
        }
    }
}
