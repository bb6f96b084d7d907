using Selravo.Core.API;
using Selravo.Core.Auth;

namespace Selravo.Bridge.App;

/// <summary>
/// Wire DTO for a connection's identity-provider endpoint.
/// </summary>
public sealed record AtlasConnectionIdPDto
{
    /// <summary>
    /// All three fields are nullable, so any one of them may be missing from the wire payload.
    /// </summary>
    public string? Host        { get; init; }
    public int?    Port        { get; init; }
    public bool?   UseTls      { get; init; }
}

/// <summary>
/// Update DTO for PUT /api/atlas-host-connections. Tri-state fields express the
/// browser's intent: omit to keep, explicit null on a clearable scalar to clear,
/// tagged object on secrets to replace or clear.
/// </summary>
public sealed record AtlasConnectionEditDto
{
    public string?                 Host   { get; init; }
    public int?                    Port   { get; init; }
    /// <summary>
    /// Required and non-nullable, so every PUT body must carry UseTls explicitly; unlike Host and
    /// Port it cannot be omitted to keep the stored value.
    /// </summary>
    public required bool           UseTls { get; init; }
    /// <summary>
    /// Nullable: a body without an auth section deserializes with Auth set to null.
    /// </summary>
    public AtlasConnectionAuthEditDto? Auth { get; init; } 
}

/// <summary>
/// Browser edit shape for a connection's auth configuration: mode, client id,
/// client secret update, and identity-provider endpoint.
/// </summary>
public sealed record AtlasConnectionAuthEditDto
{
    public ConnectionAuthMode?    Mode         { get; init; }
    public string?                ClientId     { get; init; }
    /// <summary>
    /// Non-nullable, unlike its sibling fields; the secret's keep, replace or clear intent is
    /// carried inside the SecretUpdate value.
    /// </summary>
    public Core.API.HostSettings.SecretUpdate ClientSecret { get; init; }
    public AtlasConnectionIdPEditDto? IdP { get; init; }
}

/// <summary>
/// Browser edit shape for a connection's identity-provider endpoint.
/// </summary>
public sealed record AtlasConnectionIdPEditDto
{
    /// <summary>
    /// Same nullable shape as AtlasConnectionIdPDto, so each endpoint field can be left out of an
    /// edit on its own.
    /// </summary>
    public string? Host        { get; init; }
    public int?    Port        { get; init; }
    public bool?   UseTls      { get; init; }
}
