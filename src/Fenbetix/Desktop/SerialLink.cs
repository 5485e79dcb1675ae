/*
 * Wraps a System.IO.Ports serial port as an ILink. Open configures and opens the port, reads and
 * writes use the BaseStream captured at construction, and dispose releases the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Desktop;

/// <summary>System.IO.Ports 시리얼 링크. 열기 실패는 모두 LinkOpenException, 닫힌 뒤 읽기는 0 또는 IOException.</summary>
public sealed class SerialLink : ILink
{
    private readonly SerialPort _port;
    private readonly Stream _stream;

    private SerialLink(SerialPort port)
    {
        _port = port;
        _stream = port.BaseStream;
    }

    public string Description => $"{_port.PortName} @ {_port.BaudRate}";

    public bool IsOpen => _port.IsOpen;

    public static SerialLink Open(string portName, int baudRate)
    {
        // A baud rate of 0 or less, as discovered endpoints carry, becomes 115200; the infinite
        // read timeout lets ReadAsync wait for data instead of timing out.
        var port = new SerialPort(portName, baudRate > 0 ? baudRate : 115200) { ReadTimeout = SerialPort.InfiniteTimeout };
        try
        {
            port.Open();
            return new SerialLink(port);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // The unopened port is released before wrapping; exception types outside this list
            // propagate unchanged.
            port.Dispose();
            throw new LinkOpenException($"시리얼 포트 {portName}을(를) 열지 못했습니다: {ex.Message}", ex);
        }
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        try
        {
            return await _stream.ReadAsync(buffer, cancellationToken);
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // A read on a closed or disposed port reaches callers as IOException.
            throw new IOException("시리얼 포트가 닫혔습니다.", ex);
        }
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        await _stream.WriteAsync(data, cancellationToken);
        // Each write is flushed before the call completes.
        await _stream.FlushAsync(cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        _port.Dispose();
        return ValueTask.CompletedTask;
    }
}
