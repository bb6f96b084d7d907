using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Configuration;
using Selravo.Core.Licensing;
using Selravo.Core.Metrics;

namespace Selravo.Core.Host.Licensing;

public static class LicenseAppEndpoints
{
    // Read-only license state, available to any UiAccess user. Each host passes its own
    // license component.
    public static IEndpointRouteBuilder MapSelravoLicense(this IEndpointRouteBuilder app, string productLabel, IConfiguration configuration)
        => app.MapSelravoLicense(productLabel, PulseConnection.IsAuthEnabled(configuration));

    public static IEndpointRouteBuilder MapSelravoLicense(this IEndpointRouteBuilder app, string productLabel, bool gateMutations)
    {
        // An empty or whitespace component throws at mapping time, before any request is served.
        ArgumentException.ThrowIfNullOrWhiteSpace(productLabel);
        var route = app.MapGroup("/app").MapGet("/license", (
            [FromServices] ILicenseCache cache,
            [FromServices] IServiceProvider services) =>
        {
            // Resolve the local usage snapshot from whatever tracker this host registered (if
            // any). Hosts that don't register one simply contribute no local counts.
            var tracker = services.GetService<IUsageTracker>();
            // Keys compare ordinally, so names differing only in case stay distinct. ToDictionary
            // throws on duplicate keys. Without a registered tracker localUsage is null.
            var localUsage = tracker?.Snapshot().ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Value,
                StringComparer.Ordinal);
            // Optional license defaults registered by the host.
            var defaults = services.GetService<LicenseDefaults>();
            // A missing LicenseDefaults registration passes null defaults to the mapper.
            return Results.Ok(LicenseStatusMapper.Map(cache, productLabel, localUsage, defaults));
        }).ExcludeFromDescription();

        // The route is gated only when auth is enabled.
        if (gateMutations) route.RequireAuthorization("UiAccess");
        return app;
    }
}
