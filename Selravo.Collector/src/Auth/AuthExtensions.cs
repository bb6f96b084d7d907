namespace Selravo.Collector.Auth;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;

using Selravo.Core.API.Auth;
using Selravo.Core.Configuration;

/// <summary>
/// Collector auth wiring: the shared Selravo authentication pipeline wired with this product's stable identity and its
/// endpoint policies.
/// </summary>
public static class AuthExtensions
{
    /// <summary>
    /// The product's stable identity, passed to the shared pipeline.
    /// </summary>
    private const string Product = "Collector";

    /// <summary>
    /// Identity comes from the fixed product name, so changing it changes the identity the shared
    /// pipeline uses.
    /// </summary>
    public static WebApplicationBuilder AddCollectorAuth(this WebApplicationBuilder builder)
        => builder.AddSelravoAuth(Product);

    /// <summary>
    /// The bearer-token authority is switched on only while the pairing surface is
    /// actually reachable — the same condition the startup decision uses to enable the embedded
    /// server, so there is no window where the API accepts bearers but is not being served, and
    /// no bearer-only deployment (the pairing surface is the sole way to mint one).
    /// </summary>
    public static bool IsAuthEnabled(this IConfiguration configuration) =>
        PulseConnection.IsAuthEnabled(configuration);

    /// <summary>
    /// The collector API's endpoint gate: the pipeline's <c>RequireSelravoApiAuth</c>.
    /// </summary>
    public static RouteHandlerBuilder RequireCollectorAuth(
        this RouteHandlerBuilder builder,
        IConfiguration configuration) =>
        builder.RequireSelravoApiAuth(configuration);

    /// <summary>The three authorization policies; fixed values, not derived from anything.</summary>
    public static class AuthPolicies
    {
        /// <summary>
        /// These strings are policy names looked up at runtime; renaming one breaks every endpoint
        /// that requires it by value.
        /// </summary>
        public const string ApiAccess = "ApiAccess";

        public const string UiAccess = "UiAccess";

        public const string UiAdministratorAccess = "UiAdministratorAccess";
    }

    /// <summary>The authentication scheme this core configures, identified by what it is for.</summary>
    public static class AuthSchemes
    {
        /// <summary>
        /// The cookie scheme name is also its identity; changing it invalidates sessions issued
        /// under the old name.
        /// </summary>
        public const string Cookie = "Selravo.Collector.Auth";
    }
}
