/*
 * Maps the Explorer SPA's session endpoints under /app: a user profile probe, an authentication
 * check and a login entry point, then adds the instance-info routes to the same group. Whether
 * authentication is enabled is read once from configuration and captured by every handler. When it
 * is off, the probes succeed for anyone and login only redirects. Login cleans the return URL
 * before using it as a redirect target or as the post-challenge redirect.
 */
namespace Selravo.Explorer.App;

using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Explorer.Auth;
using Selravo.Core.Activity;
using Selravo.Core.API.Auth;
using Selravo.Core.Licensing;
using Selravo.Core.API.HostSettings;
using Selravo.Explorer.Endpoints;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Explorer.Services;

/// <summary>
/// Rootless endpoints for the Explorer SPA, mapped under <c>/app</c>.
/// </summary>
/// <remarks>
/// <c>/me</c>, <c>/_authcheck</c>, and <c>/login</c> return bare results deliberately — the SPA probes the
/// first two and must receive 401/redirect HTTP semantics it can detect.
/// </remarks>
public static class AppEndpoints
{
    /// <summary>
    /// Fallback target whenever a return URL is missing or rejected.
    /// </summary>
    private const string DefaultReturnUrl = "/";

    public static IEndpointRouteBuilder MapAppEndpoints(
        this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // Captured as a plain bool, so the handlers keep the value seen when the routes were
        // mapped.
        var authEnabled = configuration.IsAuthEnabled();
        var version = ExplorerVersion.AssemblyBuild;

        var routes = builder.MapGroup("/app");

        routes.MapGet("/me", (HttpContext ctx) =>
        {
            if (!authEnabled)
            {
                return Results.Ok(MeMapper.Map(ctx.User, authEnabled: false, version: version));
            }

            if (ctx.User.Identity?.IsAuthenticated == true)
            {
                return Results.Ok(MeMapper.Map(ctx.User, authEnabled: true, version: version));
            }

            return Results.Unauthorized();
        }).ExcludeFromDescription();

        routes.MapGet("/_authcheck", (HttpContext ctx) =>
        {
            if (!authEnabled || ctx.User.Identity?.IsAuthenticated == true)
                return Results.NoContent();
            return Results.Unauthorized();
        }).ExcludeFromDescription();

        routes.MapGet("/login", (string? returnUrl) =>
        {
            // Cleaned before branching, so both the direct redirect and the OpenID Connect
            // RedirectUri only ever receive a local path.
            var target = SafeLocalReturnUrl(returnUrl);
            if (!authEnabled)
                return Results.Redirect(target);

            return Results.Challenge(
                new Microsoft.AspNetCore.Authentication.AuthenticationProperties { RedirectUri = target },
                authenticationSchemes: new[] { "OpenIdConnect" });
        }).ExcludeFromDescription();

        // Added to the same group, so these routes also sit under /app.
        InstanceInfoAppEndpoints.MapInstanceInfoEndpoints(routes, authEnabled);

        return builder;
    }

    private static string SafeLocalReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl))
            return DefaultReturnUrl;
        // Open-redirect guard: accept only a single-slash-leading local path.
        if (!returnUrl.StartsWith('/') || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\"))
            return DefaultReturnUrl;
        return returnUrl;
    }
}
