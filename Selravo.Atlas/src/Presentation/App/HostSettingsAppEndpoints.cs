using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Configuration;
using Selravo.Core.Host;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Maps the shared <c>/host/settings</c> GET/PUT/test triple onto the Atlas App's
/// <c>/app/host/settings</c> group. The endpoints themselves live in
/// <see cref="HostSettingsEndpoints"/>; this class only resolves the settings.config
/// path from the host configuration and gates writes behind the <c>Admin</c> claim.
/// </summary>
public static class HostSettingsAppEndpoints
{
    /// <summary>Map the host-settings triple onto <paramref name="group"/>.</summary>
    /// <param name="group">App endpoint group (already under <c>/app</c>).</param>
    /// <param name="configuration">Host configuration — drives path resolution.</param>
    /// <param name="authEnabled">When <c>true</c>, writes are gated behind the <c>Admin</c> claim.</param>
    public static RouteGroupBuilder MapHostSettingsEndpoints(
        this RouteGroupBuilder group,
        IConfiguration configuration,
        bool authEnabled)
    {
        // RequireAuthorization is false so that reads and writes can be gated separately: reads
        // get the UiAccess policy only when auth is on, and writes go through the Admin gate,
        // which is passed authEnabled.
        group.MapHostSettingsEndpoints<HostSettings>(
            () => ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "atlas",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route =>
                {
                    // Only require the UiAccess policy when authEnabled;
                    // otherwise allow anonymous reads.
                    if (authEnabled) route.RequireAuthorization("UiAccess");
                },
                WriteGate = ctx => AppAuthGate.RequireAdmin(ctx, authEnabled)
            });
        return group;
    }

    /// <summary>
    /// Convenience overload — maps the host-settings triple under a new <c>/app</c> group.
    /// </summary>
    public static IEndpointRouteBuilder MapAppHostSettingsEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // The auth switch is read once, at mapping time, so changing it later has no effect until
        // the endpoints are mapped again.
        var authEnabled = configuration.IsAuthEnabled();
        app.MapGroup("/app").MapHostSettingsEndpoints(configuration, authEnabled);
        return app;
    }

    /// <summary>
    /// Atlas's settings.config location is
    /// <c>&lt;SelravoPaths.Settings&gt;/settings.config</c>: the flat
    /// <c>Settings</c> base key is resolved by
    /// <see cref="SelravoPathResolver.Resolve"/> for the <c>Atlas</c> component.
    /// </summary>
    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // GetFullPath makes the file location absolute, so a relative Settings value is resolved
        // against the process working directory.
        var selravoRoot = Path.GetFullPath(
            SelravoPathResolver.Resolve(
                configuration.GetValue<string?>("Settings"),
                "Atlas",
                "Settings"));
        // The file name is fixed, so only the Settings key, or the resolver's default for the
        // Atlas component, moves the file.
        return Path.Combine(selravoRoot, "settings.config");
    }
}
