using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Selravo.Atlas.Infrastructure.Mcp;
using Selravo.Core.Configuration;
using Selravo.Core.API.Auth;
using Selravo.Core.Licensing;

namespace Selravo.Atlas.Auth;

/// <summary>
/// Atlas wiring over the shared Selravo auth setup: startup checks, policies, and challenge
/// handling for cookie and bearer callers.
/// </summary>
public static class AuthExtensions
{
    private const string Product = "Atlas";

    public static bool IsAuthEnabled(this IConfiguration configuration)
        => PulseConnection.IsAuthEnabled(configuration);

    public static string ResolvePulseAuthority(IConfiguration configuration)
    {
        // An address is required only once auth is enabled; callers are expected to check
        // IsAuthEnabled first, otherwise this throws.
        var pulse = PulseConnection.FromConfiguration(configuration, Product);
        if (!pulse.AddressIsConfigured)
            throw new InvalidOperationException("Pulse Host and Port is required when authentication is enabled");
        return pulse.Authority;
    }

    /// <summary>
    /// Order matters: disabled auth returns early, then the Pulse address is checked, then the
    /// client id. The first failure logs critical and exits with code 1.
    /// </summary>
    public static void ValidateAtlasAuthAtStartup(
        IConfiguration configuration, ILogger logger, string component, Action<int>? exit = null)
    {
        // The exit delegate is injectable so the process is not terminated when it is replaced;
        // the return after each exit call keeps later checks from running if it returns.
        exit ??= code => Environment.Exit(code);

        var pulse = PulseConnection.FromConfiguration(configuration, Product);
        if (!pulse.AuthEnabled)
        {
            logger.LogInformation("{Component} '{Setting}' disabled", component, "Auth");
            return;
        }

        if (!pulse.AddressIsConfigured)
        {
            logger.LogCritical("{Component} '{Setting}' is not configured", component, "Pulse Host/Port");
            exit(1);
            return;
        }

        if (string.IsNullOrWhiteSpace(pulse.ClientId))
        {
            logger.LogCritical("{Component} '{Setting}' is not configured", component, "Auth ClientId");
            exit(1);
            return;
        }

        logger.LogInformation("{Component} '{Setting}' configured as {Url} for '{ClientId}'",
            component, "Auth", pulse.BaseUrl, pulse.ClientId);
    }

    public static WebApplicationBuilder AddAtlasAuth(this WebApplicationBuilder builder)
        => builder.AddSelravoAuth(
            product: Product,
            extraPolicies: options =>
            {
                // Hub access policy - supports cookie auth or Atlas API bearer token
                options.AddPolicy("HubAccess", policy =>
                {
                    policy.AuthenticationSchemes.Add(AuthSchemes.Cookie);
                    policy.AuthenticationSchemes.Add(JwtBearerDefaults.AuthenticationScheme);  // Accept Atlas API tokens for external agents
                    policy.RequireAuthenticatedUser();
                });

                // MCP mutating tools: authenticated user with pulse:administrator role.
                // Bearer-token clients (PAT, OAuth, cookie-less Studio V2) qualify via
                // the Bearer scheme.
                options.AddPolicy("McpWriteAccess", policy =>
                {
                    policy.AuthenticationSchemes.Add(JwtBearerDefaults.AuthenticationScheme);
                    policy.RequireAuthenticatedUser();
                    policy.RequireRole("pulse:administrator");
                });
            },
            configureJwtBearer: options =>
            {
                // Compose the shared bearer challenge with Atlas's MCP-specific WWW-Authenticate
                // header (RFC 9728 resource_metadata) so MCP clients can discover our protected
                // resource metadata and auto-register.
                var sharedChallenge = options.Events.OnChallenge;
                // The shared challenge runs first so its behaviour is kept for every path; only
                // /mcp requests get the resource_metadata header and a handled 401.
                options.Events.OnChallenge = async context =>
                {
                    await sharedChallenge(context);

                    if (!context.Request.Path.StartsWithSegments("/mcp"))
                        return;

                    // Error and description are added only when present, so a plain missing-token
                    // challenge yields just Bearer resource_metadata="...".
                    var parts = new List<string>();
                    if (!string.IsNullOrEmpty(context.Error))
                        parts.Add($"error=\"{context.Error}\"");
                    if (!string.IsNullOrEmpty(context.ErrorDescription))
                        parts.Add($"error_description=\"{context.ErrorDescription}\"");
                    parts.Add($"resource_metadata=\"{McpProtectedResourceMetadata.MetadataUrl(context.Request)}\"");

                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.Append("WWW-Authenticate", $"Bearer {string.Join(", ", parts)}");
                    // Marking the response handled stops the default bearer challenge from writing
                    // a second WWW-Authenticate header.
                    context.HandleResponse();
                };
            },
            configureCookie: options =>
            {
                // The Hub and Studio V2 call the Atlas API from XHR/fetch. A cookie challenge
                // would redirect those calls to Pulse and trigger CORS/preflight failures;
                // return an API-friendly 401 so the Hub bootstrap can prompt for sign-in.
                options.Events.OnRedirectToLogin = context =>
                {
                    // Without a Location header the caller gets a bare 401 rather than a redirect
                    // it cannot follow across origins.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
            });

    public static TBuilder RequireAtlasHubAuth<TBuilder>(this TBuilder builder, IConfiguration configuration)
        where TBuilder : IEndpointConventionBuilder
    {
        // With auth disabled no policy is attached, so these endpoints stay open.
        if (IsAuthEnabled(configuration))
            builder.RequireAuthorization(AuthPolicies.HubAccess);
        return builder;
    }

    public static TBuilder RequireAtlasApiAuth<TBuilder>(this TBuilder builder, IConfiguration configuration)
        where TBuilder : IEndpointConventionBuilder
    {
        if (IsAuthEnabled(configuration))
            builder.RequireAuthorization(AuthPolicies.ApiAccess);
        return builder;
    }

    public static class AuthPolicies
    {
        public const string ApiAccess = "ApiAccess";
        public const string UiAccess = "UiAccess";
        public const string UiAdministratorAccess = "UiAdministratorAccess";
        public const string HubAccess = "HubAccess";
        public const string McpWriteAccess = "McpWriteAccess";
    }

    public static class AuthSchemes
    {
        public const string Cookie = "Selravo.Atlas.Auth";
    }

}
