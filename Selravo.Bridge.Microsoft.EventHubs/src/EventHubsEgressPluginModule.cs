/*
 * Registers an Azure Event Hubs egress plugin. Create binds the context's settings section into
 * options and passes them, with a logger, to an egress instance. TestAsync binds the same settings
 * and runs ProbeAsync through the shared probe helper. The probe gathers the hubs that
 * subscriptions use, opens a separate producer client for each hub at the same time, and reads
 * each hub's properties and partition ids. A failure on one hub becomes a tagged, classified test
 * error instead of an exception, and the results are merged into one pass or fail result that
 * lists partition counts.
 */
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

public sealed class EventHubsEgressPluginModule :
    IBridgePluginModule,
    ITestablePlugin<IBridgePluginContext>
{
    public string TypeName        => "Microsoft.EventHubs";
    public string DisplayName     => "Azure Event Hubs";
    public string Description     => "Egress Atlas values to an Azure Event Hubs namespace. One instance per namespace; each subscription "
                                   + "sends one batched event per decoded row to its event hub.";
    public string Category        => "Message Broker";
    public Type   SubscriptionType => typeof(EventHubsEgressSubscriptionOptions);

    // ------------------------------------------------------------------
    // ITestablePlugin
    // ------------------------------------------------------------------

    public Task<PluginTestResult> TestAsync(IBridgePluginContext context, CancellationToken cancellationToken) =>
        PluginProbe.BindAndRunAsync(() => Bind(context), ProbeAsync, cancellationToken);

    /// <summary>
    /// The test path and Create both use this binding, so a test checks the same settings that
    /// delivery runs with.
    /// </summary>
    private static EventHubsEgressOptions Bind(IBridgePluginContext context) =>
        PluginSettings.BindSettings<EventHubsEgressOptions>(context.Section);

    /// <summary>
    /// Fetches the metadata of every hub the subscriptions use, each on its own producer because
    /// a producer's event hub is fixed at construction.
    /// </summary>
    internal static async Task<PluginTestResult> ProbeAsync(EventHubsEgressOptions opts, CancellationToken cancellationToken)
    {
        var sw   = Stopwatch.StartNew();
        var conn = EventHubsConnectionSettings.FromOptions(opts);

        var hubs = EventHubsConnectionCheck.HubsInUse(opts, []);
        // An empty list is normal when every hub name is a template, because those resolve only
        // per row, so the test passes. Otherwise nothing names a hub, and the failure points at
        // DefaultEventHubName.
        if (hubs.Count == 0)
        {
            return EventHubsConnectionCheck.SendsToATemplatedHub(opts)
                ? PluginTestResult.Passed(
                    "Nothing to check yet: every event hub the subscriptions name is a template, which only a row resolves.",
                    sw.Elapsed)
                : PluginTestResult.Failed(
                    "No event hub to check.",
                    sw.Elapsed,
                    criterion: "Event hub",
                    detail: "No subscription names an event hub and there is no default event hub.",
                    field: "DefaultEventHubName");
        }

        // ProbeHubAsync catches every exception and returns it as an outcome, so WhenAll always
        // completes with a result for every hub instead of faulting on the first failure.
        var outcomes = await Task.WhenAll(hubs.Select(hub => ProbeHubAsync(conn, hub, cancellationToken)))
            .ConfigureAwait(continueOnCapturedContext: false);
        // The errors keep the order of the hubs, so each hub's tagged error lines up with the
        // configured sequence.
        var errors = outcomes.Where(o => o.Error is not null).Select(o => o.Error!).ToList();
        if (errors.Count > 0)
        {
            // With several hubs, the summary counts how many failed, for example "Could not reach
            // 1 of 3 event hubs."
            return PluginTestResult.Failed(
                hubs.Count == 1
                    ? "Could not reach Event Hubs namespace."
                    : $"Could not reach {errors.Count} of {hubs.Count} event hubs.",
                sw.Elapsed,
                errors: errors);
        }

        // The names come from the service's reply, not from the configured strings, so the message
        // shows what the namespace reports.
        var message = hubs.Count == 1
            ? $"Connected to Event Hubs namespace for hub '{outcomes[0].Name}'."
            : "Connected to Event Hubs namespace for hubs " + string.Join(", ", outcomes.Select(o => $"'{o.Name}'")) + ".";

        // DistinctBy guards ToDictionary against a duplicate key when two outcomes report the same
        // hub name. For example, hubs orders with 4 partitions and audit with 2 give {"Partitions
        // (orders)":"4","Partitions (audit)":"2"}, while a single hub gets the plain key
        // "Partitions".
        return PluginTestResult.Passed(
            message,
            sw.Elapsed,
            hubs.Count == 1
                ? new Dictionary<string, string> { ["Partitions"] = outcomes[0].Partitions.ToString() }
                : outcomes.DistinctBy(o => o.Name).ToDictionary(o => $"Partitions ({o.Name})", o => o.Partitions.ToString()));
    }

    /// <summary>
    /// Probes one event hub on its own client. Returns the hub's partition count, or the error.
    /// </summary>
    private static async Task<HubOutcome> ProbeHubAsync(
        EventHubsConnectionSettings conn, string eventHubName, CancellationToken cancellationToken)
    {
        // The transport follows the connection settings: AMQP over WebSockets when enabled,
        // otherwise AMQP over TCP.
        var options = new EventHubProducerClientOptions
        {
            ConnectionOptions = { TransportType = conn.UseWebSockets ? EventHubsTransportType.AmqpWebSockets
                                                                     : EventHubsTransportType.AmqpTcp },
        };

        try
        {
            // A producer is bound to one hub when it is built, so each probe owns its client. The
            // client is disposed when the try block exits, whether the probe succeeds or throws.
            await using var client = EventHubsSdkProducer.CreateClient(conn, eventHubName, options);

            var properties = await client.GetEventHubPropertiesAsync(cancellationToken).ConfigureAwait(false);
            // Both calls must succeed. The partition count is the length of the id array, for
            // example 4 ids give Partitions "4".
            var partitions = await client.GetPartitionIdsAsync(cancellationToken).ConfigureAwait(false);
            return new HubOutcome(properties.Name, partitions.Length, Error: null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that the caller did not request is reported as the namespace not
            // answering in time, not as a general error.
            return new HubOutcome(eventHubName, 0, Tag(new PluginTestError(
                "Namespace reachable", "No response from the namespace within the request timeout."), eventHubName));
        }
        catch (EventHubsException ex)
        {
            // Classify turns the failure reason into a named check such as "Event hub exists" or
            // "Authentication", and Tag prefixes the hub name to the detail.
            return new HubOutcome(eventHubName, 0, Tag(Classify(ex), eventHubName));
        }
        catch (Exception ex)
        {
            // Any other exception counts against namespace reachability and keeps its own message.
            return new HubOutcome(eventHubName, 0, Tag(new PluginTestError("Namespace reachable", ex.Message), eventHubName));
        }
    }

    /// <summary>
    /// Attributes an error to its hub, so the operator can tell which one failed.
    /// </summary>
    private static PluginTestError Tag(PluginTestError error, string? eventHubName) =>
        string.IsNullOrEmpty(eventHubName) ? error : error with { Detail = $"Event hub '{eventHubName}': {error.Detail}" };

    /// <summary>
    /// Maps an Event Hubs failure to a named check; anything unrecognised is attributed to
    /// namespace reachability.
    /// </summary>
    private static PluginTestError Classify(EventHubsException ex) => ex.Reason switch
    {
        EventHubsException.FailureReason.ResourceNotFound =>
            new PluginTestError("Event hub exists", ex.Message),
        EventHubsException.FailureReason.ServiceBusy or
        EventHubsException.FailureReason.ServiceTimeout or
        EventHubsException.FailureReason.ServiceCommunicationProblem =>
            new PluginTestError("Namespace reachable", ex.Message),
        _ when ex.Message.Contains("401", StringComparison.Ordinal) ||
               ex.Message.Contains("nauthorized", StringComparison.OrdinalIgnoreCase) =>
            new PluginTestError("Authentication", ex.Message),
        _ => new PluginTestError("Namespace reachable", ex.Message),
    };

    // ------------------------------------------------------------------
    // Factory
    // ------------------------------------------------------------------

    public IBridgePlugin Create(IBridgePluginContext context)
    {
        // The options are bound fresh on each call, so each instance gets its own options object
        // from the current section.
        var opts   = Bind(context);
        var logger = context.LoggerFactory.CreateLogger<EventHubsEgressInstance>();
        return new EventHubsEgressInstance(context, opts, logger);
    }

    /// <summary>One event hub's probe outcome: its partition count on success, its error on failure.</summary>
    private sealed record HubOutcome(string Name, int Partitions, PluginTestError? Error);
}
