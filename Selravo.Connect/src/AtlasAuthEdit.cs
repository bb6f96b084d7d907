using Selravo.Core.Auth;

namespace Selravo.Connect;

/// <summary>
/// The Atlas authentication panel’s edit fields as the panel submits them.
/// </summary>
/// <remarks>
/// Each field is null when the user left it untouched.
/// </remarks>
/// <param name="Mode">New authentication mode, or null for unchanged.</param>
/// <param name="ClientId">New client id, or null for unchanged.</param>
/// <param name="ClientSecret">The panel’s secret directive.</param>
/// <param name="IdPHost">New identity-provider host, or null for unchanged.</param>
/// <param name="IdPPort">New identity-provider port, or null for unchanged.</param>
/// <param name="IdPUseTls">Whether to use TLS to the identity provider, or null for unchanged.</param>
public sealed record AtlasAuthEdit(
    ConnectionAuthMode? Mode,
    string? ClientId,
    global::Selravo.Core.API.HostSettings.SecretUpdate ClientSecret,
    string? IdPHost,
    int? IdPPort,
    bool? IdPUseTls);
