using Microsoft.AspNetCore.Authentication;
using Selravo.Connect.Auth;
using Selravo.Core.Activity;
using Selravo.Core.API.Auth;

namespace Selravo.Connect.App;

/// <summary>
/// Maps Connect's activity history endpoint, gated behind <c>UiAccess</c> when auth is enabled.
/// </summary>
public static class ActivityAppEndpoints
{
    public static RouteGroupBuilder MapActivityEndpoints(this RouteGroupBuilder group, bool authEnabled)
    {
        var activity = group.MapSelravoActivity("/activity").ExcludeFromDescription();
        // With auth disabled the activity history is served with no authorization requirement.
        if (authEnabled)
        {
            activity.RequireAuthorization(AuthExtensions.AuthPolicies.UiAccess);
        }

        return group;
    }
}

/// <summary>
/// The /app route group's non-hub endpoints: the owner identity/validation probe, the OIDC
/// challenge redirect, and the instance info endpoints.
/// </summary>
public static class AppEndpoints
{
    private const string DefaultReturnUrl = "/";

    public static IEndpointRouteBuilder MapAppEndpoints(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);
        var assemblyBuild = ConnectorVersion.AssemblyBuild;

        var group = builder.MapGroup("/app");

        group.MapGet("/me", (HttpContext ctx) =>
        {
            // With auth off every caller is answered as the user on the request, flagged as not
            // authenticated, instead of receiving 401.
            if (!authEnabled)
            {
                return Results.Ok(MeMapper.Map(ctx.User, false, assemblyBuild));
            }

            return ctx.User.Identity?.IsAuthenticated ?? false
                ? Results.Ok(MeMapper.Map(ctx.User, true, assemblyBuild))
                : Results.Unauthorized();
        }).ExcludeFromDescription();

        // Returns 204 with no body so a client can probe sign-in state cheaply; with auth off it
        // always succeeds.
        group.MapGet("/_authcheck", (HttpContext ctx) =>
        {
            if (!authEnabled || (ctx.User.Identity?.IsAuthenticated ?? false))
            {
                return Results.NoContent();
            }

            return Results.Unauthorized();
        }).ExcludeFromDescription();

        group.MapGet("/login", (string? returnUrl) =>
        {
            var target = SafeLocalReturnUrl(returnUrl);

            // With auth enabled, the OpenID Connect challenge signs the user in and lands them
            // back at returnUrl; otherwise the request is redirected straight there.
            return authEnabled
                ? Results.Challenge(
                        new AuthenticationProperties { RedirectUri = target },
                        new[] { "OpenIdConnect" })
                : Results.Redirect(target);
        }).ExcludeFromDescription();

        InstanceInfoAppEndpoints.MapInstanceInfoEndpoints(group, authEnabled);

        return builder;
    }

    private static string SafeLocalReturnUrl(string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl))
        {
            return DefaultReturnUrl;
        }

        // Only single-slash local paths pass; "//host" and "/\host" are rejected because browsers
        // can read them as another origin, which would turn the login redirect into an open
        // redirect.
        return returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\")
            ? returnUrl
            : DefaultReturnUrl;
    }
}
