using System.Security.Claims;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;

using Selravo.Collector.Auth;
using Selravo.Core.API.Auth;
using Selravo.Core.Host;

namespace Selravo.Collector.App;

/// <summary>
/// Minimal API endpoints for lightweight app-level diagnostics on the Collector host.
/// These endpoints answer the SPA probes: who am I, am I authenticated, and
/// where should login go. The instance-info endpoints are mapped on the same group.
/// </summary>
public static class AppEndpoints
{
    private const string DefaultReturnUrl = "/";

    /// <summary>
    /// Maps <c>/app/me</c>, <c>/app/_authcheck</c>, and <c>/app/login</c> on the
    /// host, plus the endpoints of <see cref="InstanceInfoAppEndpoints"/>. Auth mode
    /// is read once at startup and prebaked into each lambda.
    /// </summary>
    public static IEndpointRouteBuilder MapAppEndpoints(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // Read once here and captured by every lambda below, so a change to the auth setting only
        // takes effect after the endpoints are mapped again.
        var authEnabled = configuration.IsAuthEnabled();
        var version = CollectorVersion.AssemblyBuild;
        var group = builder.MapGroup("/app");

        group.MapGet("/me", (HttpContext ctx) =>
        {
            // With auth disabled the caller is described as-is, even when anonymous, and never
            // gets a 401.
            if (!authEnabled)
                return Results.Ok(MeMapper.Map(ctx.User, false, version));
            return ctx.User.Identity?.IsAuthenticated == true
                ? Results.Ok(MeMapper.Map(ctx.User, true, version))
                : Results.Unauthorized();
        })
        .ExcludeFromDescription();

        group.MapGet("/_authcheck", (HttpContext ctx) =>
        {
            // A 204 with no body is enough for the probe; only the status code matters to the
            // caller.
            if (!authEnabled || ctx.User.Identity?.IsAuthenticated == true)
                return Results.NoContent();
            return Results.Unauthorized();
        })
        .ExcludeFromDescription();

        group.MapGet("/login", (string? returnUrl) =>
        {
            // The return path is cleaned before the auth branch so both the plain redirect and the
            // challenge use the same local path.
            var safe = SafeLocalReturnUrl(returnUrl);
            // Redirect is temporary and not method-preserving, so the browser issues a GET to the
            // return path.
            if (!authEnabled)
                return Results.Redirect(safe, false, false);

            // The challenge names the OpenIdConnect scheme explicitly; after sign-in the handler
            // sends the user to the cleaned path.
            return Results.Challenge(new AuthenticationProperties
            {
                RedirectUri = safe
            }, ["OpenIdConnect"]);
        })
        .ExcludeFromDescription();

        InstanceInfoAppEndpoints.MapInstanceInfoEndpoints(group, authEnabled);
        return builder;
    }

    /// <summary>
    /// Guard against open-redirect abuse on the login endpoint. Anything that isn't a
    /// same-origin path is silently replaced with <c>/</c> so the worst-case for an
    /// attacker is an extra round-trip back to the dashboard.
    /// </summary>
    private static string SafeLocalReturnUrl(string? returnUrl)
    {
        // Null and empty both fall back to the root path.
        if (string.IsNullOrEmpty(returnUrl)) return DefaultReturnUrl;
        // Block scheme-relative URLs (`//evil.example`, `/\evil.example`) and absolute URLs (`https://...`).
        if (!returnUrl.StartsWith('/') || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\")) return DefaultReturnUrl;
        // Paths with a query string or fragment pass through unchanged as long as they start with
        // a single slash.
        return returnUrl;
    }
}
