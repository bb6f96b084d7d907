/*
 * Registers the Sparkplug B egress plug-in type with the host: it names and describes the type,
 * names the per-subscription options class, builds instances and runs connection tests. Create and
 * TestAsync both bind SparkplugBEgressOptions from the context's section in the same way. The test
 * validates the Edge Node identity before any network work, then probes the broker with a
 * short-lived publisher and sends no Sparkplug messages.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Eclipse.SparkplugB;

/// <summary>
/// Eclipse Sparkplug B egress: each instance is one Edge Node on an MQTT broker; each subscription's rows are
/// published as DDATA of the Device its Device ID template resolves to, after NBIRTH/DBIRTH.
/// </summary>
public sealed class SparkplugBEgressPluginModule : IBridgePluginModule, ITestablePlugin<IBridgePluginContext>
{
    public string TypeName => "Eclipse.SparkplugB";

    public string DisplayName => "Sparkplug B";

    public string Description => "Egress Atlas values as an Eclipse Sparkplug B Edge Node. One instance per Edge Node; each subscription "
                               + "publishes its rows as DDATA of a Device, with birth certificates and rebirth on request.";

    public string Category => "Message Broker";

    /// <summary>
    /// Names the class each subscription entry binds to, matching the value type of
    /// SparkplugBEgressOptions.Subscriptions.
    /// </summary>
    public Type SubscriptionType => typeof(SparkplugBEgressSubscriptionOptions);

    /// <summary>
    /// Binding is passed as a delegate so that PluginProbe runs it before ProbeAsync receives the
    /// bound options.
    /// </summary>
    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken)
        => PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);

    private static SparkplugBEgressOptions Bind(IBridgePluginContext context)
        => PluginSettings.BindSettings<SparkplugBEgressOptions>(context.Section);

    /// <summary>Checks the Edge Node identity, then connects a throwaway client to the broker; publishes nothing.</summary>
    private static async Task<PluginTestResult> ProbeAsync(SparkplugBEgressOptions opts, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var identity = SparkplugBEgressValidator.ValidateIdentity(opts.GroupId, opts.EdgeNodeId);
        // Any identity problem ends the test here, with one PluginTestError per problem and no
        // broker connection attempted.
        if (identity.Count > 0)
        {
            return PluginTestResult.Failed("The Edge Node identity is not usable.", sw.Elapsed,
                identity.Select(p => new PluginTestError("Edge Node identity", p)).ToArray());
        }

        // The connection settings are built straight from the options, since no writer exists
        // during a test.
        var conn = new SparkplugConnectionSettings(opts.Host, opts.Port, opts.ClientId, opts.Username,
            opts.Password, opts.UseTls, opts.KeepAlive, opts.Qos);
        // The publisher gets a null logger and the test's cancellation token as its lifetime, and
        // await using disposes it when the method returns.
        await using var publisher = new MqttNetSparkplugPublisher(
            new SparkplugSession(opts.GroupId, opts.EdgeNodeId, opts.RetainBirths), NullLogger.Instance, cancellationToken);
        var result = await publisher.ProbeAsync(conn, cancellationToken).ConfigureAwait(false);
        // Only the Connected state passes; otherwise a Definitive probe result is reported under
        // "Authentication" and any other under "Broker reachable", with the probe's reason or a
        // fallback such as "Could not connect to MQTT broker localhost:1883.".
        return result.State == PluginConnectionState.Connected
            ? PluginTestResult.Passed($"Connected to MQTT broker {opts.Host}:{opts.Port} (tls={opts.UseTls}). Nothing was published.", sw.Elapsed)
            : PluginTestResult.Failed(
                result.Reason ?? $"Could not connect to MQTT broker {opts.Host}:{opts.Port}.",
                sw.Elapsed,
                result.Definitive ? "Authentication" : "Broker reachable",
                result.Reason ?? $"Could not connect to MQTT broker {opts.Host}:{opts.Port}.");
    }

    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // Each call binds fresh options and creates a logger categorized by
        // SparkplugBEgressInstance, so every created instance owns its own session and publisher.
        var opts = Bind(context);
        var logger = context.LoggerFactory.CreateLogger<SparkplugBEgressInstance>();
        return new SparkplugBEgressInstance(context, opts, logger);
    }
}
