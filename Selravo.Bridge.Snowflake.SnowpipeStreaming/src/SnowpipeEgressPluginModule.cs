/*
 * Registers the Snowpipe Streaming egress as a bridge plugin. It describes the plugin for the UI,
 * binds its options from the context's configuration section, builds a SnowpipeEgressInstance in
 * Create, and offers a connection test. The test binds the same options as Create, then signs in
 * and looks up the ingest host through a short-lived SnowpipeRestClient without appending any row.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Snowflake.SnowpipeStreaming;

/// <summary>
/// Snowflake Snowpipe Streaming egress: one instance per pipe; each subscription appends its rows, one JSON
/// row per decoded row, to its own channel.
/// </summary>
public sealed class SnowpipeEgressPluginModule :
    IBridgePluginModule,
    ITestablePlugin<IBridgePluginContext>
{
    public string TypeName => "Snowflake.SnowpipeStreaming";
    public string DisplayName => "Snowflake Snowpipe Streaming";
    public string Description => "Egress Atlas values to a Snowflake pipe over the Snowpipe Streaming REST API. One instance per pipe; "
                               + "each subscription appends one JSON row per decoded row to its channel.";
    public string Category => "Data Warehouse";
    public Type SubscriptionType => typeof(SnowpipeEgressSubscriptionOptions);

    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);

    private static SnowpipeEgressOptions Bind(IBridgePluginContext context) =>
        PluginSettings.BindSettings<SnowpipeEgressOptions>(context.Section);

    /// <summary>Signs in with the key-pair JWT and discovers the ingest host; appends nothing.</summary>
    internal static async Task<PluginTestResult> ProbeAsync(SnowpipeEgressOptions opts, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // The probe uses its own client with a null logger and disposes it when the method
        // returns, so a test writes no client log entries and leaves no client behind.
        await using var client = new SnowpipeRestClient(NullLogger.Instance);
        var result = await SnowpipeConnectionCheck.CheckAsync(client, SnowpipeConnectionSettings.FromOptions(opts), cancellationToken)
            .ConfigureAwait(false);
        // On failure, a missing reason falls back to a generic message in both places it is
        // reported. The third argument is "Authentication" when the check marks its result
        // definitive and "Account reachable" otherwise.
        return result.State == PluginConnectionState.Connected
            ? PluginTestResult.Passed(
                $"Signed in to Snowflake account '{opts.AccountIdentifier}' as '{opts.User}' and found its ingest host. No row was appended.",
                sw.Elapsed)
            : PluginTestResult.Failed(
                result.Reason ?? "The Snowflake connection check failed.",
                sw.Elapsed,
                result.Definitive ? "Authentication" : "Account reachable",
                result.Reason ?? "The Snowflake connection check failed.");
    }

    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // Create binds through the same Bind as TestAsync, so the instance and the test see
        // identical options.
        var opts = Bind(context);
        var logger = context.LoggerFactory.CreateLogger<SnowpipeEgressInstance>();
        return new SnowpipeEgressInstance(context, opts, logger);
    }
}
