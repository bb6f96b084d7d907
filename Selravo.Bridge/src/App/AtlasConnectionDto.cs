using Selravo.Core.UI.Contracts;

namespace Selravo.Bridge.App;

/// <summary>
/// Read shape of Bridge's one Atlas connection: where it is, how Bridge signs in to it, and the
/// link's live status when the link is composed in.
/// </summary>
public sealed record AtlasConnectionDto
{
    public string? Host { get; init; }
    public int Port { get; init; }
    public bool UseTls { get; init; }
    public required AtlasConnectionAuthDto Auth { get; init; }
    public PluginInstanceStatus? Status { get; init; }
}
