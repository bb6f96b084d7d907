using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Selravo.Core.API.Auth;
using Selravo.Core.Configuration;

namespace Selravo.Historian.Auth;

public static class AuthExtensions
{
    public static class AuthSchemes
    {
        public const string Cookie = "Selravo.Historian.Auth";
    }

    public static class AuthPolicies
    {
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
        public const string HubAccess = "HubAccess";
    }

    private const string Product = "Historian";

    /// <summary>
    /// Adds the hub policy and cookie behaviour to the shared auth setup under the "Historian"
    /// product name.
    /// </summary>
    public static WebApplicationBuilder AddHistorianAuth(this WebApplicationBuilder builder)
    {
        return builder.AddSelravoAuth(
            Product,
            extraPolicies: options =>
            {
                // The hub accepts either the cookie or a bearer token, so both the browser UI and
                // token clients can connect.
                options.AddPolicy(AuthPolicies.HubAccess, policy =>
                {
                    policy.AuthenticationSchemes.Add(AuthSchemes.Cookie);
                    // The scheme is given as a literal string and has to match the name the bearer
                    // handler is registered under.
                    policy.AuthenticationSchemes.Add("Bearer");
                    policy.RequireAuthenticatedUser();
                });
            },
            configureCookie: options =>
            {
                // Software must NOT see a 302 - return 401 so the SPA/SDK can detect an
                // expired session and re-authenticate rather than following a redirect.
                options.Events.OnRedirectToLogin = context =>
                {
                    // Only the status is set and no Location header is written, so the client gets
                    // a bare 401 and not a redirect.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
            });
    }

    /// <summary>
    /// Gates the /hub SignalR endpoint: anonymous when authentication is disabled, otherwise it requires
    /// HubAccess (satisfied by either the cookie or the bearer token).
    /// </summary>
    public static HubEndpointConventionBuilder RequireHistorianHubAuth(this HubEndpointConventionBuilder builder, IConfiguration configuration)
    {
        // With authentication off the hub is open to everyone, which keeps it usable without a
        // sign-in.
        return IsAuthEnabled(configuration)
            ? builder.RequireAuthorization(AuthPolicies.HubAccess)
            : builder.AllowAnonymous();
    }

    /// <summary>
    /// True when authentication is enabled in the configuration.
    /// </summary>
    public static bool IsAuthEnabled(this IConfiguration configuration) => PulseConnection.IsAuthEnabled(configuration);

    /// <summary>
    /// Gates an API endpoint with the shared API authentication rules.
    /// </summary>
    public static RouteHandlerBuilder RequireHistorianAuth(this RouteHandlerBuilder builder, IConfiguration configuration) => builder.RequireSelravoApiAuth(configuration);
}
