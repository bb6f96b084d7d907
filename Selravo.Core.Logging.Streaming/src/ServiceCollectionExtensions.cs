/*
 * Registers log streaming. It runs the caller's callback on a new builder, stores the collected
 * keys as a singleton, and adds the publisher as a hosted service. The parameterless overload
 * registers no identity keys.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Core.Logging.Streaming;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSelravoLogStreaming(this IServiceCollection services)
        => services.AddSelravoLogStreaming(_ => { });

    public static IServiceCollection AddSelravoLogStreaming(
        this IServiceCollection services,
        Action<LogIdentityKeyBuilder> configureIdentity)
    {
        ArgumentNullException.ThrowIfNull(configureIdentity);

        var builder = new LogIdentityKeyBuilder();
        configureIdentity(builder);

        services.AddSingleton(new SelravoLogIdentityKeys(builder.Build()));
        services.AddHostedService<SelravoLogPublisher>();
        return services;
    }
}
