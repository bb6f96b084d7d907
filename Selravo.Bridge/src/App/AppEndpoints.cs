/*
 * Maps a /app route group with three handlers: /me returns the mapped user, /_authcheck answers
 * 204 or 401, and /login redirects or starts an OpenIdConnect challenge. All three handlers share
 * the auth flag and build version captured at mapping time.
 */
using Microsoft.AspNetCore.Authentication;
using Selravo.Bridge.Auth;
using Selravo.Core.API.Auth;

namespace Selravo.Bridge.App;

/// <summary>
/// Identity, auth-check and login endpoints under /app for the Portal's
/// Selravo.Bridge app shell.
/// </summary>
public static class AppEndpoints
{
    private const string DefaultReturnUrl = "/";

    public static IEndpointRouteBuilder MapAppEndpoints(
        this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // This is read once at startup, so a later configuration change does not reach the
        // handlers.
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);
        var version = BridgeVersion.AssemblyBuild;

        var app = builder.MapGroup("/app");

        // Identity + permissions for the Portal shell and identity card.
        app.MapGet("/me", (HttpContext ctx) =>
        {
            // With auth disabled, /me returns 200 for any caller and passes false to the mapper.
            if (!authEnabled)
                return Results.Ok(MeMapper.Map(ctx.User, false, version));
            if (ctx.User.Identity?.IsAuthenticated == true)
                return Results.Ok(MeMapper.Map(ctx.User, true, version));
            return Results.Unauthorized();
        }).ExcludeFromDescription();

        // Probe: lets a reverse proxy tell whether the request was authenticated.
        app.MapGet("/_authcheck", (HttpContext ctx) =>
            (!authEnabled || ctx.User.Identity?.IsAuthenticated == true)
                ? Results.NoContent() : Results.Unauthorized()).ExcludeFromDescription();

        app.MapGet("/login", (string? returnUrl) =>
        {
            // The URL is sanitised before both branches, so neither the redirect nor the
            // post-login RedirectUri can leave the site.
            var safeReturnUrl = SafeLocalReturnUrl(returnUrl);
            if (!authEnabled)
                return Results.Redirect(safeReturnUrl, false, false);
            return Results.Challenge(new AuthenticationProperties { RedirectUri = safeReturnUrl },
                new[] { "OpenIdConnect" });
        }).ExcludeFromDescription();

        return builder;
    }

    private static string SafeLocalReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl))
            return DefaultReturnUrl;
        if (!returnUrl.StartsWith('/') || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\"))
            return DefaultReturnUrl;
        return returnUrl;
    }
}
