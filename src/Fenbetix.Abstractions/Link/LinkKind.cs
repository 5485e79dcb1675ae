namespace Fenbetix.Abstractions.Link;

/// <summary>The transport a link runs on.</summary>
public enum LinkKind
{
    /// <summary>A serial port.</summary>
    Serial = 0,

    /// <summary>A TCP connection.</summary>
    Tcp = 1,

    /// <summary>A UDP socket.</summary>
    Udp = 2,
}
