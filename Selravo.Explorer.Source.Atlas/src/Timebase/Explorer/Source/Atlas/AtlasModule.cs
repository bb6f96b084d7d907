/*
 * Validates Atlas source details and builds a plugin around one AtlasSourceProvider. Create shares
 * that provider: the browse service gets its GetClient method, while the historical, stats and raw
 * services each get its GetValueStreams result. The realtime service is only described by a
 * factory, so AtlasPlugin can build it later. TestAsync builds a separate provider with no
 * connection, runs its test and disposes it on every path.
 */
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Client;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Source.Atlas;

public sealed class AtlasModule : ISourcePluginModule, ITestablePlugin<ISourcePluginContext>
{
    /// <summary>
    /// The plugin type name is the name of this assembly.
    /// </summary>
    public string TypeName { get; } = typeof(AtlasModule).Assembly.GetName().Name!;

    public string DisplayName { get; } = "Selravo Atlas";

    public Type DetailsType { get; } = typeof(AtlasSourceDetails);
    public JsonTypeInfo DetailsTypeInfo { get; } = AtlasSourceJsonContext.Default.AtlasSourceDetails;
    public JsonTypeInfo ProjectionTypeInfo { get; } = AtlasProjectionJsonContext.Default.AtlasSourceDetails;

    public Type? BindingType { get; } = typeof(AtlasBinding);

    public IReadOnlyList<string> ValidateDetails(SourceDetails details)
    {
        // Details of any other type produce an empty list rather than an error.
        if (details is not AtlasSourceDetails d) return Array.Empty<string>();
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(d.Host))
            errors.Add("Host must not be empty.");
        // Checks are not short-circuited, so an empty host with port 0 or 70000 returns both
        // messages.
        if (d.Port is < 1 or > 65535)
            errors.Add("Port must be between 1 and 65535.");

        return errors;
    }

    public ISourcePlugin Create(ISourcePluginContext ctx)
    {
        // This cast throws when Details is not AtlasSourceDetails, unlike ValidateDetails, which
        // ignores other types.
        var details = (AtlasSourceDetails)ctx.Details;

        // HostIdentity and Name are passed as lambdas, so the provider reads the context's current
        // values whenever it calls them rather than a copy taken now.
        var provider = new AtlasSourceProvider(
            ctx.Id,
            details,
            ctx.LoggerFactory.CreateLogger<AtlasSourceProvider>(),
            () => ctx.HostIdentity,
            ctx.Connection,
            () => ctx.Name);

        var browse = new AtlasBrowsableDataService(
            ctx.Id,
            details,
            provider.GetClient,
            ctx.LoggerFactory.CreateLogger<AtlasBrowsableDataService>());

        var historical = new AtlasHistoricalDataService(
            ctx.Id,
            provider.GetValueStreams(),
            ctx.LoggerFactory.CreateLogger<AtlasHistoricalDataService>());

        var stats = new AtlasStatsDataService(
            ctx.Id,
            provider.GetValueStreams(),
            ctx.LoggerFactory.CreateLogger<AtlasStatsDataService>());

        var raw = new AtlasRawDataService(
            ctx.Id,
            provider.GetValueStreams(),
            ctx.LoggerFactory.CreateLogger<AtlasRawDataService>());

        // The realtime factory runs at most once, on the plugin's first subscription call; it then
        // reads a further GetValueStreams result from the same provider.
        return new AtlasPlugin(
            ctx.Id,
            provider,
            browse,
            historical,
            stats,
            raw,
            () => new AtlasRealtimeDataService(
                provider.GetValueStreams(),
                ctx.Broadcaster,
                ctx.ApplicationStopping,
                ctx.LoggerFactory.CreateLogger<AtlasRealtimeDataService>()));
    }

    public async Task<PluginTestResult> TestAsync(ISourcePluginContext context, CancellationToken cancellationToken)
    {
        var details = (AtlasSourceDetails)context.Details;

        // With a null connection, the test provider is separate from the context's connection.
        var provider = new AtlasSourceProvider(
            context.Id,
            details,
            context.LoggerFactory.CreateLogger<AtlasSourceProvider>(),
            () => context.HostIdentity,
            connection: null,
            name: () => context.Name);

        try
        {
            return await provider.TestAsync(cancellationToken);
        }
        finally
        {
            // Disposal sits in finally, so the throwaway provider is released even when the test
            // throws or is cancelled.
            await provider.DisposeAsync();
        }
    }
}
