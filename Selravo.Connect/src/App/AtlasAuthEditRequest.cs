using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;

namespace Selravo.Connect.App;

/// <summary>
/// The Atlas authentication panel's body as the browser sends it: each field null when left
/// untouched, the secret as a keep/replace/clear directive.
/// </summary>
public sealed record AtlasAuthEditRequest(
    ConnectionAuthMode? Mode,
    string? ClientId,
    SecretUpdate ClientSecret,
    string? IdPHost,
    int? IdPPort,
    bool? IdPUseTls)
{
    public AtlasAuthEdit ToEdit() => new(Mode, ClientId, ClientSecret, IdPHost, IdPPort, IdPUseTls);
}
