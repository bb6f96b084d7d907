using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Answers "can this Event Hubs connection be used" without sending any events. One probe per
/// <i>destination</i>: the subscriptions that share a hub name share a probe.
/// <see cref="HubsInUse"/> derives that set from the configuration and from the hubs the
/// producer has already opened.
///
/// Reading
/// <see cref="EventHubProducerClient.GetEventHubPropertiesAsync(System.Threading.CancellationToken)"/>
/// verifies the namespace AND the event hub entity AND that the configured credential can
/// connect, for every mode - connection string or Entra ID - in one call.
/// </summary>
internal static class EventHubsConnectionCheck
{
    /// <summary>
    /// Caps the whole check: every destination's probe runs concurrently under one shared
    /// deadline instead of getting its own budget, so stalled hubs cannot stack up.
    /// </summary>
    public static readonly TimeSpan PropertiesTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Every event hub the current configuration is known to write to: each literal subscription
    /// hub, the namespace default for subscriptions that leave the hub blank, and
    /// <paramref name="resolved"/> - the hubs the row path actually opened. Templated
    /// subscription hubs are only known once rendered, so they are picked up through
    /// <paramref name="resolved"/>.
    /// </summary>
    public static IReadOnlyCollection<string> HubsInUse(EventHubsEgressOptions options,
        IEnumerable<string> resolved)
    {
        // A subscription with a blank hub sends to the namespace default. With no default set,
        // this adds the empty name, which the probe reports as the hub the connection string
        // names.
        string fallback = options.DefaultEventHubName ?? string.Empty;
        // Ordinal, so names differing only in case are separate destinations; duplicate names
        // collapse to one probe.
        var hubs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (name, sub) in options.Subscriptions)
        {
            // Subscriptions the converter rejects are skipped here as in BuildSubscriptions, so a
            // subscription with no mode never adds a hub.
            if (!EventHubsEgressSubscriptionConverter.TryToEgressSubscription(name, sub, out _))
                continue;

            if (string.IsNullOrWhiteSpace(sub.EventHubName))
                hubs.Add(fallback);
            else if (!IsTemplate(sub.EventHubName))
                hubs.Add(sub.EventHubName);
        }

        foreach (string hub in resolved)
            hubs.Add(hub);

        // Reached only when no valid subscription has a literal or blank hub and nothing has
        // rendered yet.
        if (hubs.Count == 0)
        {
            // No subscription at all: the writer is the catch-all on the namespace default.
            if (options.Subscriptions.Count == 0 && !string.IsNullOrWhiteSpace(fallback))
                hubs.Add(fallback);
            // Nothing has rendered yet, but a connection string naming its own hub (or a
            // connection that cannot be used at all) is already a fact: probe it through the
            // empty hub name, which stands for the hub the connection itself names.
            else if (ConnectionNamesAHubOrCannotBeUsed(options))
                hubs.Add(string.Empty);
        }
        return hubs;
    }

    /// <summary>
    /// Whether any valid subscription sends to a templated hub.
    /// </summary>
    public static bool SendsToATemplatedHub(EventHubsEgressOptions options)
    {
        return options.Subscriptions.Any(s =>
            EventHubsEgressSubscriptionConverter.TryToEgressSubscription(s.Key, s.Value, out _)
            && !string.IsNullOrWhiteSpace(s.Value.EventHubName)
            && IsTemplate(s.Value.EventHubName));
    }

    /// <summary>
    /// Any bracket marks a template: "values-[subscription.domain]" is not probed until a rendered
    /// name arrives through the opened hubs.
    /// </summary>
    private static bool IsTemplate(string hub)
        => hub.IndexOf('[') >= 0 || hub.IndexOf(']') >= 0;

    /// <summary>
    /// A hub-scoped connection string names its own hub. A connection that cannot be used at
    /// all - a blank or unparsable connection string, or an Entra ID mode without a namespace -
    /// counts too, so the probe reports that failure.
    /// </summary>
    private static bool ConnectionNamesAHubOrCannotBeUsed(EventHubsEgressOptions options)
    {
        // For Entra ID modes the namespace is the only thing that can make the connection unusable
        // here.
        if (options.AuthMode != EventHubsAuthMode.ConnectionString)
            return string.IsNullOrWhiteSpace(options.FullyQualifiedNamespace);

        if (string.IsNullOrWhiteSpace(options.ConnectionString))
            return true;

        try
        {
            // A string carrying EntityPath yields a non-empty hub name; a namespace-level string
            // yields empty, and then nothing is probed until a hub renders.
            return !string.IsNullOrEmpty(
                EventHubsConnectionStringProperties.Parse(options.ConnectionString).EventHubName);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // An unparsable string is probed anyway, so the failure surfaces as a finding instead
            // of silence.
            return true;
        }
    }

    /// <summary>
    /// Probes every destination in <paramref name="hubs"/> concurrently under one shared
    /// <paramref name="timeout"/> and assembles one finding. A definitive refusal outranks any
    /// other failure, which outranks a clean probe.
    /// </summary>
    public static async Task<PluginConnectionResult> CheckAsync(EventHubsConnectionSettings conn,
        IReadOnlyCollection<string> hubs, CancellationToken ct, TimeSpan? timeout = null)
    {
        // No hub to probe: there is no definitive fact to report.
        if (hubs.Count == 0)
            return PluginConnectionResult.NoResult;

        var limit = timeout ?? PropertiesTimeout;
        // The budget fires on caller cancellation or on the limit. CheckHubAsync tells the two
        // apart by testing the original token.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(limit);

        // All probes start at once under the same deadline. Three hubs under the 8 s default
        // finish within about 8 s in total, not 24.
        PluginConnectionResult[] results = await Task
            .WhenAll(hubs.Select(hub => CheckHubAsync(conn, hub, budget.Token, ct, limit)))
            .ConfigureAwait(false);

        // Precedence: a definitive refusal first, then the first other non-connected result in hub
        // enumeration order, else Connected.
        return results.FirstOrDefault(r => r is not null && r.State == PluginConnectionState.Failed
                                                         && r.Definitive)
               ?? results.FirstOrDefault(r => r.State != PluginConnectionState.Connected)
               ?? PluginConnectionResult.Connected;
    }

    private static async Task<PluginConnectionResult> CheckHubAsync(EventHubsConnectionSettings conn,
        string eventHubName, CancellationToken budget, CancellationToken ct, TimeSpan limit)
    {
        string ns = string.IsNullOrEmpty(conn.FullyQualifiedNamespace)
            ? "the Event Hubs namespace" : conn.FullyQualifiedNamespace;
        string target = string.IsNullOrEmpty(eventHubName)
            ? $"the event hub the connection string names on {ns}"
            : $"event hub '{eventHubName}' on {ns}";

        var options = new EventHubProducerClientOptions
        {
            ConnectionOptions = { TransportType = conn.UseWebSockets
                ? EventHubsTransportType.AmqpWebSockets
                : EventHubsTransportType.AmqpTcp }
        };

        EventHubProducerClient client;
        try
        {
            // A client that cannot even be built points at the settings themselves, so it is
            // reported as refused.
            client = EventHubsSdkProducer.CreateClient(conn, eventHubName, options);
        }
        catch (Exception ex)
        {
            return PluginConnectionResult.Refused(
                $"The Event Hubs settings cannot be used for {target}: {PluginFailure.Describe(ex)}");
        }

        try
        {
            // The client is disposed whether the read succeeds or throws.
            await using (client.ConfigureAwait(false))
                await client.GetEventHubPropertiesAsync(budget).ConfigureAwait(false);

            return PluginConnectionResult.Connected;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation propagates; only the budget's own deadline becomes a timeout
            // finding.
            throw;
        }
        catch (OperationCanceledException)
        {
            // With "0.#" an 8 s limit prints "8 s" and 7.5 s prints "7.5 s".
            return PluginConnectionResult.Unreachable(
                $"Reading the properties of {target} timed out after {limit.TotalSeconds:0.#} s.");
        }
        catch (Exception ex)
        {
            return Classify(ex, target);
        }
    }

    /// <summary>
    /// Maps a probe failure to the three-state vocabulary. A missing entity is detected first
    /// and reported against the hub the operator named; transient service problems are
    /// unreachable, and credential rejections are refused.
    /// </summary>
    internal static PluginConnectionResult Classify(Exception ex, string target)
    {
        if (ex is EventHubsException ehx)
        {
            // Checked before the transient reasons so a missing hub is reported as refused, not
            // unreachable.
            if (ehx.Reason == EventHubsException.FailureReason.ResourceNotFound)
            {
                return PluginConnectionResult.Refused(
                    $"{target} was not found: {PluginFailure.Clean(ehx.Message)}");
            }

            if (ehx.Reason is EventHubsException.FailureReason.ServiceBusy
                or EventHubsException.FailureReason.ServiceTimeout
                or EventHubsException.FailureReason.ServiceCommunicationProblem)
            {
                return PluginConnectionResult.Unreachable(
                    $"Cannot reach {target}: {PluginFailure.Describe(ehx)}");
            }

            // Checked only after the reason codes, so a transient reason wins even if the message
            // mentions 401.
            if (IsUnauthorized(ehx))
            {
                return PluginConnectionResult.Refused(
                    $"{target} refused the credentials: {PluginFailure.Clean(ehx.Message)}");
            }
        }

        // Credential failures are matched by type name.
        if (ex is UnauthorizedAccessException
            || ex.GetType().Name is "AuthenticationFailedException" or "CredentialUnavailableException")
        {
            return PluginConnectionResult.Refused(
                $"{target} refused the credentials: {PluginFailure.Describe(ex)}");
        }

        // Everything unmatched, including other EventHubsException reasons, counts as unreachable.
        return PluginConnectionResult.Unreachable(
            $"Cannot reach {target}: {PluginFailure.Describe(ex)}");
    }

    // An auth/authz verdict is only visible in the exception's message.
    private static bool IsUnauthorized(EventHubsException ex)
        => ex.Message.Contains("401", StringComparison.Ordinal) ||
           ex.Message.Contains("nauthorized", StringComparison.OrdinalIgnoreCase);
}
