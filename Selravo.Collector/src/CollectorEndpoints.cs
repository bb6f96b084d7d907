/*
 * Registers the collector's HTTP routes on one route builder: a logout route, the app endpoints,
 * licensing, the historian, collectors, activity, plugins, host settings and the log stream. The
 * auth flag is read once from configuration and passed to each mapper that takes a gate flag, so
 * mutations are gated only when auth is enabled. A helper also builds the absolute path of the
 * settings file.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Configuration;
using Selravo.Collector.App;
using Selravo.Collector.Auth;
using Selravo.Core.Host.Licensing;
using Selravo.Core.Host.Plugins;

namespace Selravo.Collector;

public static class CollectorEndpoints
{
    public static IEndpointRouteBuilder Map(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration)
    {
        // Signs out of both named schemes in one call, so the OpenID Connect session and the local
        // sign-in end together.
        builder.MapGet("/auth/logout", async httpContext =>
            await Results.SignOut(properties: null,
            [
                "OpenIdConnect",
                "Selravo.Collector.Auth"
            ]).ExecuteAsync(httpContext)
        ).ExcludeFromDescription();

        builder.MapAppEndpoints(configuration);

        bool authEnabled = configuration.IsAuthEnabled();
        builder.MapSelravoLicense(productLabel: "Collector", gateMutations: authEnabled);

        // Each MapGroup call makes a separate group, and all of them share the "/app" prefix.
        HistorianAppEndpoints.MapHistorianEndpoints(builder.MapGroup("/app"), authEnabled);
        builder.MapGroup("/app").MapCollectorsAppEndpoints(authEnabled);
        ActivityAppEndpoints.MapActivityEndpoints(builder.MapGroup("/app"), authEnabled);
        builder.MapSelravoPlugins(gateMutations: authEnabled);
        builder.MapGroup("/app").MapHostSettingsEndpoints(configuration, authEnabled);

        builder.MapCollectorLogStream(configuration);

        return builder;
    }

    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // GetFullPath turns a relative resolved directory into an absolute one, based on the
        // process's current directory.
        var settingsDir = Path.GetFullPath(SelravoPathResolver.Resolve(configuration.GetValue<string>("Settings"), "Collector", "Settings"));
        return Path.Combine(settingsDir, "settings.config");
    }
}
