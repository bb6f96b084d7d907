using Selravo.Core.Auth;

namespace Selravo.Connect.App;

/// <summary>
/// DTOs the instance info endpoints emit: deliberately narrow mirrors of the resolved
/// configuration rather than the raw configuration objects, so a configuration shape change
/// can't silently change a published wire contract.
/// </summary>
public sealed record AtlasIdPDto(string? Host, int? Port, bool? UseTls);

/// <summary>
/// ClientSecret is part of this published shape, so whatever value is set on it is serialized into
/// responses.
/// </summary>
public sealed record AtlasAuthDto(ConnectionAuthMode? Mode, string? ClientId, string? ClientSecret, AtlasIdPDto IdP);
