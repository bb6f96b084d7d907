/*
 * Sends messages to Event Hubs by grouping them by hub and partition key, packing each group into
 * size-limited batches and sending those batches on producer clients cached per hub. SendAsync
 * bounds the whole call with the connection's send timeout and asks GetClientAsync for each
 * group's client. GetClientAsync runs under a single-entry semaphore: when the settings differ
 * from the ones last used, it closes every cached client, then it reuses or creates the client for
 * the hub. CreateClient builds either a connection-string client or a namespace plus a token
 * credential from CreateCredential. DisposeAsync takes the same gate, marks the instance disposed
 * and closes the cached clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Azure.Core;
using Azure.Identity;
using Azure.Messaging.EventHubs;
using Azure.Messaging.EventHubs.Producer;

using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Microsoft.EventHubs;

/// <summary>
/// Azure <see cref="EventHubProducerClient"/>-backed <see cref="IEventHubsProducer"/>. Batched sends
/// through an AMQP or AMQP-over-WebSockets transport, authenticated with a connection string or an
/// Azure.Identity credential (Managed Identity / service principal / certificate).
/// </summary>
internal sealed class EventHubsSdkProducer : IEventHubsProducer
{
    private readonly ILogger _log;
    /// <summary>
    /// Clients are keyed by hub name with ordinal comparison, so "Orders" and "orders" get separate
    /// clients. An empty key stands for a hub named by the connection string. The dictionary is
    /// only touched while _gate is held.
    /// </summary>
    private readonly Dictionary<string, EventHubProducerClient> _clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes client lookup, creation, teardown and disposal.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds the settings the cached clients were built from. They are compared with Equals on
    /// every lookup, so what counts as a change is decided by that type's equality.
    /// </summary>
    private EventHubsConnectionSettings? _connected;
    private bool _disposed;

    // Which event hubs were lazily opened for the active connection profile. Copy-on-write; read lock-free.
    private volatile string[] _openHubs = [];

    public EventHubsSdkProducer(ILogger log)
    {
        _log = log;
    }

    /// <summary>Event hubs with an open producer client for the active connection profile.</summary>
    public IReadOnlyList<string> OpenHubs => _openHubs;

    /// <inheritdoc />
    public async Task SendAsync(EventHubsConnectionSettings connection,
        IReadOnlyList<EventHubsMessage> messages, CancellationToken ct)
    {
        // An empty list returns before any client is opened or any timeout is created.
        if (messages.Count == 0)
        {
            return;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout spans the whole call, across all groups and batches, not each send.
        // Cancelling ct also cancels it.
        timeout.CancelAfter(connection.SendTimeout);
        CancellationToken sendCt = timeout.Token;

        // Group by target hub + partition key, then pack each group into size-constrained batches.
        IEnumerable<IGrouping<(string Hub, string PartitionKey), EventHubsMessage>> groups =
            messages.GroupBy(m => (m.EventHubName, m.PartitionKey));

        foreach (IGrouping<(string Hub, string PartitionKey), EventHubsMessage> group in groups)
        {
            // An exception here or from any send ends the call. Groups sent earlier stay sent.
            EventHubProducerClient client = await GetClientAsync(connection, group.Key.Hub, sendCt)
                .ConfigureAwait(false);

            var options = new CreateBatchOptions();
            // A null or empty partition key leaves the batch option unset.
            if (!string.IsNullOrEmpty(group.Key.PartitionKey))
            {
                options.PartitionKey = group.Key.PartitionKey;
            }

            EventDataBatch batch = await client.CreateBatchAsync(options, sendCt).ConfigureAwait(false);
            try
            {
                foreach (EventHubsMessage m in group)
                {
                    var data = new EventData(m.Payload);
                    // When the batch is full, it is sent if non-empty, a fresh batch is started
                    // and the add is retried once. If even an empty batch rejects the event, the
                    // event is too large: it is logged and dropped, and the loop moves on.
                    if (!batch.TryAdd(data))
                    {
                        if (batch.Count > 0)
                        {
                            await client.SendAsync(batch, sendCt).ConfigureAwait(false);
                            // The sent batch is disposed here because the finally only disposes
                            // whichever batch is current at the end.
                            batch.Dispose();
                            batch = await client.CreateBatchAsync(options, sendCt).ConfigureAwait(false);
                        }

                        if (!batch.TryAdd(data))
                        {
                            _log.LogWarning(
                                "Event Hubs: a single {Bytes}-byte event exceeds the maximum batch size for hub '{Hub}' and was dropped. Reduce the row's payload (fewer properties, or a narrower subscription).",
                                m.Payload.Length, group.Key.Hub);
                        }
                    }
                }

                // Sends the remainder. A group whose events were all dropped sends nothing.
                if (batch.Count > 0)
                {
                    await client.SendAsync(batch, sendCt).ConfigureAwait(false);
                }
            }
            finally
            {
                batch.Dispose();
            }
        }
    }

    /// <summary>
    /// Lazily opens (and, when the connection profile has changed, re-opens) the producer client.
    /// <see cref="EventHubProducerClient"/> is thread-safe, so one instance per event hub serves all sends.
    /// </summary>
    private async Task<EventHubProducerClient> GetClientAsync(EventHubsConnectionSettings conn,
        string eventHubName, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Once DisposeAsync has set the flag, any call that gets past the gate throws
            // ObjectDisposedException.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A settings change closes every cached client, not just this hub's, so each hub
            // reopens with the new settings on its next use.
            if (_connected is not null && !conn.Equals(_connected))
            {
                await CloseClientsAsync().ConfigureAwait(false);
                _connected = null;
            }

            if (_clients.TryGetValue(eventHubName, out EventHubProducerClient? existing))
            {
                return existing;
            }

            // AMQP over WebSockets is used when UseWebSockets is set; otherwise AMQP over TCP.
            var options = new EventHubProducerClientOptions
            {
                ConnectionOptions = { TransportType = conn.UseWebSockets
                    ? EventHubsTransportType.AmqpWebSockets
                    : EventHubsTransportType.AmqpTcp },
            };

            EventHubProducerClient client = CreateClient(conn, eventHubName, options);
            _clients[eventHubName] = client;
            // Publishes a new array instead of mutating the old one, so OpenHubs readers outside
            // the lock see a complete snapshot.
            _openHubs = _clients.Keys.ToArray();
            // This is set only after a client is built. If CreateClient throws, nothing is cached
            // and _connected keeps its prior value, or null after a reset.
            _connected = conn;

            _log.LogInformation("Event Hubs producer opened for hub '{Hub}' (websockets={Ws}).",
                string.IsNullOrEmpty(eventHubName) ? "(from connection string)" : eventHubName,
                conn.UseWebSockets);

            return client;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Builds a producer client per the configured auth mode: the connection-string overloads, or a
    /// fully-qualified namespace + <see cref="TokenCredential"/> for the Identity-based modes. Reached via
    /// <see cref="SendAsync"/>.
    /// </summary>
    internal static EventHubProducerClient CreateClient(EventHubsConnectionSettings conn,
        string eventHubName, EventHubProducerClientOptions options)
    {
        // In connection-string mode, an empty hub name uses the overload that takes the hub from
        // the connection string itself. Otherwise the hub is passed explicitly.
        if (conn.AuthMode == EventHubsAuthMode.ConnectionString)
        {
            if (string.IsNullOrWhiteSpace(conn.ConnectionString))
            {
                throw new InvalidOperationException(
                    "Event Hubs: AuthMode is ConnectionString but no connection string is configured.");
            }

            return string.IsNullOrEmpty(eventHubName)
                ? new EventHubProducerClient(conn.ConnectionString, options)
                : new EventHubProducerClient(conn.ConnectionString, eventHubName, options);
        }

        // Identity modes need both a namespace and an explicit hub name, since no connection
        // string can supply either.
        if (string.IsNullOrWhiteSpace(conn.FullyQualifiedNamespace))
        {
            throw new InvalidOperationException($"Event Hubs: AuthMode {conn.AuthMode} requires a fully-qualified Namespace " +
                                                "(e.g. my-namespace.servicebus.windows.net); there is no connection string to derive it from.");
        }

        if (string.IsNullOrEmpty(eventHubName))
        {
            throw new InvalidOperationException($"Event Hubs: AuthMode {conn.AuthMode} requires an event hub name on the subscription " +
                                                "or a Default event hub on the instance - only a hub-scoped connection string can supply it implicitly.");
        }

        return new EventHubProducerClient(conn.FullyQualifiedNamespace, eventHubName,
            CreateCredential(conn), options);
    }

    /// <summary>
    /// DefaultAzureCredential receives the client ID only when it is non-blank. ManagedIdentity
    /// with a blank ID uses the system-assigned identity. The service-principal modes check each
    /// field with Require, which throws naming the missing one. Any other value, including
    /// ConnectionString, which CreateClient handles before this point, throws.
    /// </summary>
    private static TokenCredential CreateCredential(EventHubsConnectionSettings conn) =>
        conn.AuthMode switch
        {
            EventHubsAuthMode.DefaultAzureCredential => new DefaultAzureCredential(new DefaultAzureCredentialOptions
            {
                ManagedIdentityClientId = string.IsNullOrWhiteSpace(conn.ManagedIdentityClientId)
                    ? null
                    : conn.ManagedIdentityClientId,
            }),

            EventHubsAuthMode.ManagedIdentity => string.IsNullOrWhiteSpace(conn.ManagedIdentityClientId)
                ? new ManagedIdentityCredential()
                : new ManagedIdentityCredential(conn.ManagedIdentityClientId),

            EventHubsAuthMode.ClientSecret => new ClientSecretCredential(
                Require(conn.TenantId, "Tenant ID", conn.AuthMode),
                Require(conn.ClientId, "Client ID", conn.AuthMode),
                Require(conn.ClientSecret, "Client secret", conn.AuthMode)),

            EventHubsAuthMode.ClientCertificate => new ClientCertificateCredential(
                Require(conn.TenantId, "Tenant ID", conn.AuthMode),
                Require(conn.ClientId, "Client ID", conn.AuthMode),
                LoadCertificate(Require(conn.ClientCertificatePath, "Client certificate path", conn.AuthMode),
                    conn.ClientCertificatePassword)),

            _ => throw new InvalidOperationException($"Event Hubs: unsupported AuthMode '{conn.AuthMode}'.")
        };

    /// <summary>
    /// Returns value unchanged when it has non-whitespace content. Null, empty or whitespace
    /// throws, naming the field and the auth mode.
    /// </summary>
    private static string Require(string? value, string field, EventHubsAuthMode mode)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new InvalidOperationException($"Event Hubs: AuthMode {mode} requires '{field}' to be set.");
    }

    /// <summary>Loads a client-certificate .pfx. Friendlier error than the raw file/crypto exception.</summary>
    private static X509Certificate2 LoadCertificate(string path, string? password)
    {
        // Checks existence first so a missing file gives the plugin's own message instead of the
        // loader's.
        if (!System.IO.File.Exists(path))
        {
            throw new InvalidOperationException(
                $"Event Hubs: client certificate '{path}' was not found or is not readable by the Bridge service account.");
        }

        // An empty password is passed as null, so "" and null load the file the same way.
        return string.IsNullOrEmpty(password)
            ? X509CertificateLoader.LoadPkcs12FromFile(path, password: (string?)null)
            : X509CertificateLoader.LoadPkcs12FromFile(path, password);
    }

    private async Task CloseClientsAsync()
    {
        foreach (EventHubProducerClient client in _clients.Values)
        {
            // Errors from one client's disposal are swallowed so the remaining clients still close
            // and the cache is still cleared.
            try { await client.DisposeAsync().ConfigureAwait(false); }
            catch { /* best-effort */ }
        }

        _clients.Clear();
        _openHubs = [];
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Waits without a token, so disposal runs only after any in-flight GetClientAsync has
        // released the gate.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _disposed = true;
            await CloseClientsAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }
}
