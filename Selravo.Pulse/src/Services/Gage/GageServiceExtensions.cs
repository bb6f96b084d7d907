using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Selravo.Pulse.Services.Gage;

using Selravo.Pulse.Domain.Gage;

/// <summary>
/// DI registration for the Gage service.
/// </summary>
public static class GageServiceExtensions
{
    /// <summary>
    /// Registers the Gage service: proxy, enforcer, counter persistence,
    /// the upstream HTTP client, and tuning options. The Pulse host
    /// registers <see cref="IPulse"/> separately.
    /// </summary>
    public static IServiceCollection AddPulseGage(this IServiceCollection services)
    {
        services.AddSingleton<GageCounterManager>();
        services.AddSingleton<GageEnforcer>();
        // The persistence gets its three stores from IPulse, so resolving it fails unless the host
        // has registered IPulse first.
        services.AddSingleton(sp => new GageCounterPersistence(
            sp.GetRequiredService<GageCounterManager>(),
            sp.GetRequiredService<IPulse>().GageUsageLog,
            sp.GetRequiredService<IPulse>().GageClientCounters,
            sp.GetRequiredService<IPulse>().GageUserCounters));

        services.AddHttpClient();
        // TryAdd lets a host that registered its own IGageUpstream earlier keep it; AddHttpClient
        // above supplies the factory the default implementation needs.
        services.TryAddSingleton<IGageUpstream, HttpClientGageUpstream>();
        services.AddSingleton<GageProxyService>();

        // TryAdd keeps any GageOptions the host registered before this call.
        services.TryAddSingleton(sp => GageOptions.FromConfiguration(
            sp.GetRequiredService<IConfiguration>()));
        return services;
    }
}
