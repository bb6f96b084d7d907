using Selravo.Core.API.Auth;
using Selravo.Core.Configuration;

namespace Selravo.Connect.Auth;

/// <summary>
/// <c>.AddConnectorAuth()</c> - the Connector's auth configuration, made before
/// <c>builder.Build()</c>. Calls the shared <see cref="SelravoAuthExtensions.AddSelravoAuth"/>
/// with the Connector's product name.
/// </summary>
public static class AuthExtensions
{
    private const string Product = "Connect";

    /// <summary>
    /// The authorization policy names the host gates on.
    /// </summary>
    public static class AuthPolicies
    {
        /// <summary>
        /// These names must match the policies registered by the shared auth setup, or
        /// RequireAuthorization on them fails at request time.
        /// </summary>
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
    }

    /// <summary>
    /// These strings are persisted as auth scheme names in cookies issued to browsers, so they
    /// stay byte-identical.
    /// </summary>
    public static class AuthSchemes
    {
        public const string Cookie = "Selravo.Connect.Auth";
    }

    /// <summary>
    /// All scheme and policy registration is delegated; the only Connector-specific input is the
    /// product name.
    /// </summary>
    public static WebApplicationBuilder AddConnectorAuth(this WebApplicationBuilder builder) =>
        builder.AddSelravoAuth(Product);

    public static bool IsAuthEnabled(this IConfiguration configuration) =>
        PulseConnection.IsAuthEnabled(configuration);
}
