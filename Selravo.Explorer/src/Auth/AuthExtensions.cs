namespace Selravo.Explorer.Auth;

using global::Selravo.Core.API.Auth;
using global::Selravo.Core.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Wires Explorer's authentication onto the shared Selravo auth pipeline;
/// this class only supplies the per-host product name.
/// </summary>
public static class AuthExtensions
{
    /// <summary>
    /// The product name passed to the shared auth pipeline; it identifies this host to that
    /// pipeline.
    /// </summary>
    private const string Product = "Explorer";

    /// <summary>
    /// Adds Explorer's authentication + authorization pipeline.
    /// </summary>
    public static WebApplicationBuilder AddExplorerAuth(this WebApplicationBuilder builder)
    {
        return builder.AddSelravoAuth(Product);
    }

    /// <summary>
    /// True when authentication is configured.
    /// </summary>
    public static bool IsAuthEnabled(this Microsoft.Extensions.Configuration.IConfiguration configuration)
        => PulseConnection.IsAuthEnabled(configuration);

    /// <summary>Authorization policy names exposed by ASP.NET Core for endpoint hardening.</summary>
    public static class AuthPolicies
    {
        /// <summary>
        /// These strings must match the policy names registered by the shared auth pipeline, or
        /// endpoints requiring them will fail to authorize.
        /// </summary>
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
    }

    /// <summary>Authentication scheme names exposed by ASP.NET Core for endpoint hardening.</summary>
    public static class AuthSchemes
    {
        /// <summary>
        /// Cookie scheme name; changing it makes cookies issued under the old name unrecognised.
        /// </summary>
        public const string Cookie = "Selravo.Explorer.Auth";
    }
}
