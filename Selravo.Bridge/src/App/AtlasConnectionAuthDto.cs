using Selravo.Core.Auth;

namespace Selravo.Bridge.App;

/// <summary>
/// Read shape of the Atlas connection's authentication. A stored client secret is shown only as
/// the configured sentinel, never as its value.
/// </summary>
public sealed record AtlasConnectionAuthDto
{
    public ConnectionAuthMode? Mode { get; init; }
    public string? ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public required AtlasConnectionIdPDto IdP { get; init; }
}
