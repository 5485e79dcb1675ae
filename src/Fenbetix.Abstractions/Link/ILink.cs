namespace Fenbetix.Abstractions.Link;

/// <summary>An open byte transport (serial, UDP, TCP...) a vehicle protocol reads and writes on.</summary>
public interface ILink : IAsyncDisposable
{
    /// <summary>Human-readable description of the link.</summary>
    public string Description { get; }

    /// <summary>Whether the link is currently open.</summary>
    public bool IsOpen { get; }

    /// <summary>Reads incoming bytes into <paramref name="buffer"/>, returning how many were read.</summary>
    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

    /// <summary>Writes <paramref name="data"/> to the link.</summary>
    public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);
}
