/*
 * Maps the `/app` routes used by the management UI: a current-user endpoint, an authentication
 * probe and a login entry point. It then hands the same route group and auth flag to the dataset,
 * tag, collector, host-settings and instance-info mappers. The license endpoints go on the root
 * builder instead. The auth flag is read from configuration once, when routes are mapped, so later
 * configuration changes do not reach these handlers.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Selravo.Core.API.Auth;
using Selravo.Core.Host.Licensing;
using Selravo.Historian.Auth;

namespace Selravo.Historian.App;

public static class AppEndpoints
{
    private const string DefaultReturnUrl = "/";

    public static IEndpointRouteBuilder MapAppEndpoints(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);
        var version = HistorianVersion.AssemblyBuild;

        var group = builder.MapGroup("/app");

        group.MapGet(
                "/me",
                (HttpContext ctx) =>
                {
                    // With authentication off, `/me` always answers 200 and reports the request's
                    // user with authEnabled false.
                    if (!authEnabled)
                    {
                        return Results.Ok(MeMapper.Map(ctx.User, authEnabled: false, version));
                    }

                    return
                        (ctx.User.Identity?.IsAuthenticated ?? false)
                            ? Results.Ok(MeMapper.Map(ctx.User, authEnabled: true, version))
                            : Results.Unauthorized();
                })
            .ExcludeFromDescription();

        // Gives the UI a bodyless check: 204 when the caller may proceed, 401 otherwise.
        group.MapGet(
                "/_authcheck",
                (HttpContext ctx) => !authEnabled || (ctx.User.Identity?.IsAuthenticated ?? false)
                    ? Results.NoContent()
                    : Results.Unauthorized())
            .ExcludeFromDescription();

        group.MapGet(
                "/login",
                (string? returnUrl) =>
                {
                    // Sanitised before branching, so both the plain redirect and the OpenID
                    // Connect return address use only local paths.
                    var safeUrl = SafeLocalReturnUrl(returnUrl);

                    if (!authEnabled)
                    {
                        return Results.Redirect(safeUrl, permanent: false, preserveMethod: false);
                    }

                    // The OpenID Connect handler turns this challenge into a redirect to the
                    // identity provider, which returns the user to safeUrl after sign-in.
                    return Results.Challenge(
                        new AuthenticationProperties { RedirectUri = safeUrl },
                        [OpenIdConnectDefaults.AuthenticationScheme]);
                })
            .ExcludeFromDescription();

        DatasetAppEndpoints.MapDatasetEndpoints(group, authEnabled);
        TagAppEndpoints.MapTagEndpoints(group, authEnabled);
        CollectorAppEndpoints.MapCollectorEndpoints(group, authEnabled);
        // Registered on the root builder rather than the `/app` group, so these routes are not
        // under `/app`.
        LicenseAppEndpoints.MapSelravoLicense(builder, "Historian", authEnabled);
        HostSettingsAppEndpoints.MapHostSettingsEndpoints(group, configuration, authEnabled);
        InstanceInfoAppEndpoints.MapInstanceInfoEndpoints(group, authEnabled);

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
