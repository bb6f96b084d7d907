using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Atlas.Infrastructure.Commissioning;

/// <summary>Registration for the system-scope Commissioning pipeline.</summary>
public static class CommissioningDependencyInjection
{
    /// <summary>
    /// Registers the Commissioning core: the bundled <see cref="IExampleCatalog"/> (a singleton — it
    /// is a read-only manifest) and the singleton <see cref="ICommissioningService"/>.
    /// </summary>
    public static IServiceCollection AddAtlasCommissioning(this IServiceCollection services)
    {
        // The factory delays loading the catalog until it is first resolved.
        services.AddSingleton<IExampleCatalog>(_ => ExampleCatalog.FromAppBase());
        services.AddSingleton<ICommissioningService, CommissioningService>();
        return services;
    }
}
