namespace Fenbetix.Abstractions.Link;

/// <summary>Thrown when a link cannot be opened.</summary>
public sealed class LinkOpenException : Exception
{
    /// <summary>Creates the exception.</summary>
    /// <param name="message">What went wrong.</param>
    /// <param name="innerException">The underlying failure, if any.</param>
    public LinkOpenException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
