namespace Fenbetix.Abstractions.Link;

/// <summary>Discovers endpoints and opens links on them for one or more transport kinds.</summary>
public interface ILinkFactory
{
    /// <summary>Whether this factory handles <paramref name="kind"/>.</summary>
    public bool Supports(LinkKind kind);

    /// <summary>Lists the endpoints currently available.</summary>
    public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken);

    /// <summary>Opens a link on <paramref name="endpoint"/>.</summary>
    public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken);
}
