using System.Diagnostics;

using Confluent.Kafka;

using Microsoft.Extensions.Logging;

using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Apache.Kafka;

/// <summary>
/// Selravo.Bridge.Plugins.ApacheKafka. Represents the identity and discovery facet of the plugin - the
/// metadata, settings anchor, subscription shape, live-test probe and factory.
/// </summary>
public sealed class KafkaEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    /// <summary>
    /// Stable key for this broker type; changing it orphans stored configuration.
    /// </summary>
    public string TypeName { get; } = "Apache.Kafka";

    /// <summary>
    /// Label shown on the discovery card and in portal.
    /// </summary>
    public string DisplayName { get; } = "Apache Kafka";

    /// <summary>
    /// One-paragraph pitch surfaced on the card and in the portal.
    /// </summary>
    public string Description { get; } =
        "Egress Atlas values to an Apache Kafka cluster. One instance per cluster; each subscription " +
        "produces one record per decoded row to its topic, batched and compressed.";

    /// <summary>
    /// Portal grouping for the discovery card.
    /// </summary>
    public string Category { get; } = "Message Broker";

    /// <summary>
    /// Subscription shape the portal renders; shared by every entry on every instance.
    /// </summary>
    public Type SubscriptionType { get; } = typeof(KafkaEgressSubscriptionOptions);

    /// <summary>
    /// Binds settings from the instance section and runs a broker-metadata fetch with the configured security and authentication settings.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);

    /// <summary>
    /// Test and Create both bind through this one method, so the probe checks exactly the settings
    /// the running instance will use.
    /// </summary>
    private static KafkaEgressOptions Bind(IBridgePluginContext context) =>
        PluginSettings.BindSettings<KafkaEgressOptions>(context.Section);

    private static async Task<PluginTestResult> ProbeAsync(KafkaEgressOptions opts, CancellationToken cancellationToken)
    {
        // Started before the settings are built, so the elapsed time reported on every path also
        // covers building the config.
        Stopwatch sw = Stopwatch.StartNew();
        KafkaConnectionSettings conn = KafkaConnectionSettings.FromOptions(opts);
        AdminClientConfig config = KafkaConnectionCheck.AdminConfig(conn);
        try
        {
            using IAdminClient admin = new AdminClientBuilder(config).Build();
            // Bounds the blocking metadata call. A cluster that never answers fails here after ten
            // seconds instead of hanging the test.
            TimeSpan metadataTimeout = TimeSpan.FromSeconds(10);
            // GetMetadata is synchronous, so it runs on the thread pool. The token only stops the
            // task before it starts and cannot abort a call already in progress.
            Metadata m = await Task.Run(() => admin.GetMetadata(metadataTimeout), cancellationToken)
                .ConfigureAwait(false);
            return PluginTestResult.Passed($"Connected to Kafka cluster via {conn.BootstrapServers}.", sw.Elapsed, new Dictionary<string, string>
            {
                ["Brokers"] = m.Brokers.Count.ToString(),
                ["Topics"]  = m.Topics.Count.ToString(),
            });
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // GetMetadata carries its own timeout; a request that honoured it is not a service cancellation.
            return PluginTestResult.Failed(
                "Kafka metadata request timed out.", sw.Elapsed,
                "Broker reachable", $"No response from the cluster within the metadata timeout.", "BootstrapServers");
        }
        catch (KafkaException ex)
        {
            // _ALL_BROKERS_DOWN, SASL failures and TLS failures surface as error codes rather
            // than typed exceptions, so each class gets its own hint row. Otherwise the operator
            // sees "broker transport failure" with no indication of whether the bootstrap list,
            // the certificate or the credentials are at fault.
            PluginTestError hint = Classify(ex.Error.Code);
            // The classified hint replaces the generic "Broker reachable" row, so the operator is
            // sent to the bootstrap list, the credentials or the metadata.
            return PluginTestResult.Failed($"Could not reach Kafka cluster via {conn.BootstrapServers}.",
                sw.Elapsed, [hint]);
        }
        catch (Exception ex)
        {
            // Anything that is not a KafkaException, such as a config the builder rejects, is
            // reported against BootstrapServers with the raw message.
            return PluginTestResult.Failed($"Could not reach Kafka cluster via {conn.BootstrapServers}.",
                sw.Elapsed, "Broker reachable", ex.Message, "BootstrapServers");
        }
    }

    /// <summary>
    /// Transport, DNS, TLS and timeout codes point the operator at BootstrapServers. Authentication
    /// codes have no single field to blame, so the field is null.
    /// </summary>
    private static PluginTestError Classify(ErrorCode code) => code switch
    {
        ErrorCode.Local_Transport or
        ErrorCode.Local_Resolve or
        ErrorCode.Local_AllBrokersDown or
        ErrorCode.Local_TimedOut or
        ErrorCode.Local_Ssl or
        ErrorCode.BrokerNotAvailable => new PluginTestError("Broker reachable", code.ToString(), "BootstrapServers"),

        // Credentials rejected, or not authorised on the cluster.
        ErrorCode.Local_Authentication or
        ErrorCode.ClusterAuthorizationFailed or
        ErrorCode.SaslAuthenticationFailed => new PluginTestError("Authentication", code.ToString(), null),

        // Reached the cluster but could not read its metadata.
        _ => new PluginTestError("Cluster metadata", code.ToString(), null),
    };

    /// <summary>
    /// Constructs the runtime <c>KafkaEgressInstance</c> bound from the supplied context.
    /// </summary>
    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // The instance receives the same bound snapshot the probe would test. Later changes reach
        // it through its own update path, not this factory.
        KafkaEgressOptions options = Bind(context);
        // The logger category is the runtime instance type, not this module.
        var logger = context.LoggerFactory.CreateLogger<KafkaEgressInstance>();
        return new KafkaEgressInstance(context, options, logger);
    }
}
