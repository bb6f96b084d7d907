using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.Auth;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Core.Configuration;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Atlas shell HTTP endpoints (<c>Atlas.Presentation.App</c>). This Group
/// owns the *shell-level* surface — the authenticated principal, the
/// authentication check and the login redirect.
///
/// <para>
/// Auth endpoints (/login, /me, /_authcheck) delegate to the shared library.
/// </para>
/// </summary>
public static class AppEndpoints
{
    /// <summary>
    /// Where login redirects when no safe local return URL is given.
    /// </summary>
    private const string DefaultReturnUrl = "/";

    /// <summary>
    /// Map the shell endpoints (<c>/app/me</c>, <c>/app/_authcheck</c>,
    /// <c>/app/login</c>).
    /// </summary>
    public static IEndpointRouteBuilder MapAppEndpoints(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        var version = AtlasVersion.AssemblyBuild;

        // The whole group allows anonymous access so the handlers themselves decide between
        // 200/204 and 401, instead of a challenge being issued before they run.
        var group = builder.MapGroup("/app").AllowAnonymous();

        group.MapGet("/me", (HttpContext ctx) =>
        {
            // With auth disabled, /me still returns a principal mapping, marked as auth-disabled,
            // so the shell can render without a login.
            if (!authEnabled)
                return Results.Ok(MeMapper.Map(ctx.User, authEnabled: false, version: version));
            if (ctx.User.Identity?.IsAuthenticated == true)
                return Results.Ok(MeMapper.Map(ctx.User, authEnabled: true, version: version));
            return Results.Unauthorized();
        }).ExcludeFromDescription();

        group.MapGet("/_authcheck", (HttpContext ctx) =>
        {
            if (!authEnabled || ctx.User.Identity?.IsAuthenticated == true)
                return Results.NoContent();
            return Results.Unauthorized();
        }).ExcludeFromDescription();

        group.MapGet("/login", (string? returnUrl) =>
        {
            // The return URL is sanitised before either branch runs, so the no-auth redirect and
            // the OpenID Connect round trip both land only on a local path.
            var safe = SafeLocalReturnUrl(returnUrl);
            if (!authEnabled)
                return Results.Redirect(safe, permanent: false, preserveMethod: false);
            var props = new AuthenticationProperties { RedirectUri = safe };
            // The challenge names the "OpenIdConnect" scheme explicitly; after sign-in the handler
            // sends the user to RedirectUri.
            return Results.Challenge(props, new[] { "OpenIdConnect" });
        }).ExcludeFromDescription();

        return builder;
    }

    /// <summary>Constrain returnUrl to a _relative_ path so login can't redirect off-site.</summary>
    private static string SafeLocalReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl)) return DefaultReturnUrl;
        if (!returnUrl.StartsWith('/') || returnUrl.StartsWith("//") || returnUrl.StartsWith("/\\")) return DefaultReturnUrl;
        return returnUrl;
    }
}
