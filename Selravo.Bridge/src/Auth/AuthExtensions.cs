using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.Auth;
using Selravo.Core.Configuration;

namespace Selravo.Bridge.Auth;

/// <summary>
/// Selravo.Bridge auth: a thin configuration of the shared Selravo ASP.NET
/// API host's authentication and authorization for the Bridge product.
/// </summary>
public static class AuthExtensions
{
    /// <summary>
    /// The product name selects the Bridge section of the shared Selravo auth setup.
    /// </summary>
    private const string Product = "Bridge";

    /// <summary>Outcome-specific authorization policy names.</summary>
    public static class AuthPolicies
    {
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
    }

    /// <summary>Authentication scheme names registered by Selravo.Bridge.</summary>
    public static class AuthSchemes
    {
        /// <summary>
        /// Also the cookie name, so it must stay distinct from other Selravo products served on
        /// the same host.
        /// </summary>
        public const string Cookie = "Selravo.Bridge.Auth";
    }

    /// <summary>
    /// Configure authentication and authorization for the Bridge. Call before
    /// <c>builder.Build()</c>.
    /// </summary>
    public static WebApplicationBuilder AddBridgeAuth(this WebApplicationBuilder builder) =>
        builder.AddSelravoAuth(Product);

    /// <summary>
    /// Whether server-side auth enforcement is enabled, per the loaded Selravo configuration.
    /// </summary>
    public static bool IsAuthEnabled(IConfiguration configuration) =>
        PulseConnection.IsAuthEnabled(configuration);

    /// <summary>
    /// Marks an endpoint as requiring the shared API authorization.
    /// </summary>
    public static RouteHandlerBuilder RequireBridgeAuth(this RouteHandlerBuilder builder,
        IConfiguration configuration) =>
        builder.RequireSelravoApiAuth(configuration);
}
