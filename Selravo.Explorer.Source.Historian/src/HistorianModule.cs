/*
 * Validates Historian source details, builds a running plugin from a source context, and runs
 * one-off connection tests. Create builds a single HistorianSourceProvider and shares it with the
 * browse, historical, stats and raw services. It passes the realtime service as a factory, so that
 * service is only built when first needed. TestAsync builds its own short-lived provider, with no
 * connection, and always disposes it afterwards.
 */
using System.Text.Json.Serialization.Metadata;

using Microsoft.Extensions.Logging;

using Selravo.Core.Plugins.Abstractions;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Source.Historian;

public sealed class HistorianModule : ISourcePluginModule, ILegacyConfigKeys, ITestablePlugin<ISourcePluginContext>
{
    public string TypeName => typeof(HistorianModule).Assembly.GetName().Name!;

    public string DisplayName => "Selravo Historian";

    public Type DetailsType => typeof(HistorianSourceDetails);

    public JsonTypeInfo DetailsTypeInfo => HistorianSourceJsonContext.Default.HistorianSourceDetails;

    public JsonTypeInfo ProjectionTypeInfo => HistorianProjectionJsonContext.Default.HistorianSourceDetails;

    public Type BindingType => typeof(HistorianBinding);

    /// <summary>
    /// Details of any other type get an empty list and so pass. All failures are collected rather
    /// than stopping at the first, so a blank host with port 0 returns two messages. Ports 1 and
    /// 65535 pass; 0 and 70000 fail.
    /// </summary>
    public IReadOnlyList<string> ValidateDetails(SourceDetails details)
    {
        if (details is not HistorianSourceDetails d)
            return [];

        List<string> errors = [];
        if (string.IsNullOrWhiteSpace(d.Host))
            errors.Add("Host must not be empty.");

        if (d.Port is < 1 or > 65535)
            errors.Add("Port must be between 1 and 65535.");

        return errors;
    }

    public ISourcePlugin Create(ISourcePluginContext ctx)
    {
        // A direct cast, so details of another type throw InvalidCastException here rather than
        // returning an error.
        var details = (HistorianSourceDetails)ctx.Details;
        // Host identity and name are passed as lambdas, so the provider reads the context's
        // current values each time it calls them instead of a copy taken now.
        var provider = new HistorianSourceProvider(
            ctx.Id,
            details,
            ctx.LoggerFactory.CreateLogger<HistorianSourceProvider>(),
            () => ctx.HostIdentity,
#pragma warning disable ES0100
            ctx.Connection,
#pragma warning restore ES0100
#pragma warning disable ES0104
            () => ctx.Name);
#pragma warning restore ES0104

        var browseClient = new HistorianBrowseClient(provider);
        var browse = new HistorianBrowsableDataService(
            ctx.Id,
            browseClient,
            ctx.LoggerFactory.CreateLogger<HistorianBrowsableDataService>(),
            ctx.Health,
            5000);

        var historical = new HistorianHistoricalDataService(
            ctx.Id,
            provider,
            ctx.LoggerFactory.CreateLogger<HistorianHistoricalDataService>());

        var stats = new HistorianStatsDataService(
            ctx.Id,
            provider,
            ctx.LoggerFactory.CreateLogger<HistorianStatsDataService>());

        var raw = new HistorianRawDataService(
            provider,
            ctx.LoggerFactory.CreateLogger<HistorianRawDataService>());


        // The realtime service is wrapped in a factory so nothing is built or subscribed until a
        // subscribe call reaches the plugin.
        return new HistorianPlugin(
            ctx.Id,
            provider,
            browse,
            historical,
            stats,
            raw,
            () => new HistorianRealtimeDataService(
                ctx.Id,
                provider,
                ctx.Broadcaster,
                ctx.ApplicationStopping,
                ctx.LoggerFactory.CreateLogger<HistorianRealtimeDataService>())
                );
    }

    public async Task<PluginTestResult> TestAsync(ISourcePluginContext context, CancellationToken cancellationToken)
    {
        var details = (HistorianSourceDetails)context.Details;
        // Unlike Create, the connection argument is null, so the test provider does not use the
        // context's connection.
        var provider = new HistorianSourceProvider(context.Id, details, context.LoggerFactory.CreateLogger<HistorianSourceProvider>(), () => context.HostIdentity,
            null,
#pragma warning disable ES0104
            () => context.Name);
#pragma warning restore ES0104

        // The finally block disposes the test provider even when the test throws or is cancelled.
        try
        {
            return await provider.TestAsync(cancellationToken);
        }
        finally
        {
            await provider.DisposeAsync();
        }
    }

    public IReadOnlyList<string> LegacyConfigKeys { get; } = ["Historians"];
}
