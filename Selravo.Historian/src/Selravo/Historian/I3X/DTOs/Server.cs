/*
 * Nested immutable records describing a server by spec version, optional name and version, and
 * capability flags grouped into query, update and subscribe sets.
 */
namespace Selravo.Historian.I3X.DTOs;

public record ServerInfo
{
    public string SpecVersion { get; init; } = "1.0";
    public string? ServerVersion { get; init; }
    public string? ServerName { get; init; }
    public ServerCapabilities Capabilities { get; init; } = new();
}

public record ServerCapabilities
{
    public QueryCapabilities Query { get; init; } = new();
    public UpdateCapabilities Update { get; init; } = new();
    public SubscribeCapabilities Subscribe { get; init; } = new();
}

public record QueryCapabilities
{
    public bool History { get; init; } = true;
}

public record UpdateCapabilities
{
    /// <summary>
    /// Both update flags default to false, while history querying and stream subscribing default to
    /// true.
    /// </summary>
    public bool Current { get; init; }
    public bool History { get; init; }
}

public record SubscribeCapabilities
{
    public bool Stream { get; init; } = true;
}
