namespace Selravo.Connect.InfoHub.Client;

/// <summary>Client options: server base address + ServerKey token.</summary>
public sealed record InfoHubClientOptions(Uri BaseAddress, string ServerKeyToken);

/// <summary>Optional includes requested alongside Tag data.</summary>
public sealed record InfoHubDataOptions(bool Attributes = false, bool Comments = false, bool Limits = false, bool Users = false)
{
    /// <summary>
    /// The same as the default constructor, with every include off.
    /// </summary>
    public static InfoHubDataOptions None { get; } = new(false, false, false, false);

    /// <summary>Everything except Attributes.</summary>
    public static InfoHubDataOptions AllDetail { get; } = new(false, true, true, true);
}

/// <summary>Raised when an InfoHub read is too large to return whole.</summary>
public sealed class InfoHubReadTooLargeException : InvalidOperationException
{
    public InfoHubReadTooLargeException(string message) : base(message) { }
}
