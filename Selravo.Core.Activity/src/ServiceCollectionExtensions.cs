/*
 * Registers one singleton in-memory store and resolves the recorder and reader interfaces to that
 * same instance, so reads see what was recorded.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Core.Activity;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSelravoActivity(this IServiceCollection services)
    {
        services.AddSingleton<InMemoryActivityStore>();
        services.AddSingleton<IActivityRecorder>(sp => sp.GetRequiredService<InMemoryActivityStore>());
        services.AddSingleton<IActivityReader>(sp => sp.GetRequiredService<InMemoryActivityStore>());
        return services;
    }
}
