/*
 * Runs a Sparkplug B host application over MQTTnet. StartAsync checks the settings and starts a
 * background connect loop that keeps one client, subscribes again on every connect and, after an
 * unexpected disconnect, forgets all node state and reconnects after RetryInterval. Each received
 * message goes through ProcessMessage, which matches it to the first fitting subscription, parses
 * the protobuf payload and updates birth and sequence state while holding the lock on that node's
 * EdgeNode. BIRTH messages define metrics and raise TagsBuffered; BIRTH and DATA messages raise
 * one DataBuffered per historized value. Sequence gaps and missed births lead to rebirth commands
 * that EdgeNode retries on timers linked to the start token.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using Google.Protobuf;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Org.Eclipse.Tahu.Protobuf;

using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

namespace Selravo.Collector.SparkplugB;

/// <summary>
/// Sparkplug B host application: subscribes to the configured <c>spBv1.0/...</c> topics, learns
/// each edge node's and device's metrics (names, aliases, data types) from its BIRTH messages,
/// checks the sequence numbers of everything that follows, and asks a node to rebirth
/// (<c>Node Control/Rebirth</c> over NCMD) when its birth was missed or a sequence number stays
/// missing. Data is always kept, whether or not it arrived in order.
/// </summary>
public sealed class Plugin : CollectorPlugin
{
    private const string Component = "SparkplugB plugin";
    /// <summary>
    /// Topics whose first segment differs from this are ignored by ProcessMessage.
    /// </summary>
    private const string Namespace = "spBv1.0";
    /// <summary>
    /// Joins group, node, device and template member names into tag names; Tagname also trims it
    /// from both ends of a name.
    /// </summary>
    private const string TagnameDelimiter = "/";
    /// <summary>
    /// Metric name carried by the NCMD that SendRebirthAsync publishes.
    /// </summary>
    private const string RebirthMetric = "Node Control/Rebirth";
    /// <summary>
    /// OPC-style good quality, used when a metric has no usable Quality property.
    /// </summary>
    private const byte GoodQuality = 192;

    private readonly ILogger _logger;
    private readonly Settings _settings;
    private readonly IPluginHealthReporter _health;
    private readonly CollectorConnectionTracker _connectionState;
    /// <summary>
    /// Compiled regexes keyed by their pattern text, shared by the topic patterns built in
    /// FindSubscription and the tag filters in IsFiltered.
    /// </summary>
    private readonly ConcurrentDictionary<string, Regex> _regexCache = new();
    /// <summary>
    /// Session state per edge node, keyed by "group/nodeId"; an entry is created on the node's
    /// first message and all entries are dropped after an unexpected disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, EdgeNode> _nodes = new();

    /// <summary>
    /// The one client ConnectLoopAsync creates; DisposeAsync sets it to null, which the disconnect
    /// handler checks so that it ignores a client it no longer owns.
    /// </summary>
    private IMqttClient? _connection;
    /// <summary>
    /// The token StartAsync received; the rebirth and reorder timers link to it and Publish passes
    /// it to every publish.
    /// </summary>
    private CancellationToken _lifetime;
    /// <summary>
    /// Volatile because the MQTT client's callbacks and background tasks read it without a lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Pause between failed connect attempts and also before reconnecting after a lost connection.
    /// </summary>
    internal TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Port 1883 applies when none is set, e.g. host "broker" gives "broker:1883".
    /// </summary>
    private string Broker => $"{_settings.Host}:{_settings.Port ?? 1883}";

    public Plugin(ILogger logger, Settings settings, string dataPath, IPluginHealthReporter health, IPluginConnectionReporter? connection = null)
        : base(logger, settings, dataPath)
    {
        _logger = logger;
        _settings = settings;
        _health = health;
        // A missing reporter falls back to the null reporter, so the Report calls below need no
        // null checks.
        _connectionState = new CollectorConnectionTracker(connection ?? NullPluginConnectionReporter.Instance);
    }

    public override event EventHandler<DataBufferedEventArgs>? DataBuffered;

    public override event EventHandler<TagsCreatedEventArgs>? TagsBuffered;

    public override event EventHandler<EventArgs>? Disconnected;

    /// <summary>
    /// Publishes a command to the broker; replaced in tests. Set once connected.
    /// </summary>
    internal Func<MqttApplicationMessage, Task>? Publish { get; set; }

    /// <summary>
    /// Returns at once in every case; a missing host or an empty subscription list is reported as
    /// Refused and no connection is tried.
    /// </summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Kept for the timers and publishes created later, long after this call has returned.
        _lifetime = cancellationToken;

        if (string.IsNullOrWhiteSpace(_settings.Host))
        {
            _logger.LogCritical("{Component} '{Setting}' is not configured", Component, nameof(_settings.Host));
            _connectionState.Report(PluginConnectionResult.Refused("No broker host is configured."));
            return Task.CompletedTask;
        }

        if (_settings.Subscriptions == null || _settings.Subscriptions.Count == 0)
        {
            _logger.LogCritical("{Component} '{Setting}' are not configured", Component, nameof(_settings.Subscriptions));
            _connectionState.Report(PluginConnectionResult.Refused("No subscriptions are configured."));
            return Task.CompletedTask;
        }

        // Not awaited: the loop retries in the background and reports its own outcomes.
        _ = ConnectLoopAsync(cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks the plug-in disposed first so the disconnect handler and the connect loop stop acting,
    /// then stops every node's timers and closes the client.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        _disposed = true;

        foreach (var node in _nodes.Values)
        {
            node.CancelTimers();
        }

        var client = _connection;
        // Cleared before disconnecting so the DisconnectedAsync handler sees client != _connection
        // and schedules no reconnect.
        _connection = null;
        if (client == null)
        {
            return;
        }

        try
        {
            // A graceful disconnect is sent only while connected; the client is disposed in either
            // case.
            if (client.IsConnected)
            {
                _logger.LogInformation("{Component} disconnecting ...", Component);
                await client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder()
                    .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
                    .Build());
                _logger.LogInformation("{Component} disconnected", Component);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} failed to disconnect: {Exception}", Component, ex.Message);
        }
        finally
        {
            client.Dispose();
        }
    }

    #region Connection

    private async Task ConnectLoopAsync(CancellationToken cancellationToken)
    {
        // One client serves the plug-in's whole lifetime and reconnects reuse it, so the handlers
        // below are attached only once.
        var client = new MqttClientFactory().CreateMqttClient();
        _connection = client;
        // Captures the client and _lifetime so SendRebirthAsync can publish NCMD commands once a
        // connection exists.
        Publish = message => client.PublishAsync(message, _lifetime);

        // Every processing failure is logged here, so a bad message never propagates into the
        // client's receive path.
        client.ApplicationMessageReceivedAsync += e =>
        {
            try
            {
                ProcessMessage(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} received a message on {Topic} but could not process it: {Exception}",
                    Component, e.ApplicationMessage.Topic, ex.Message);
            }

            return Task.CompletedTask;
        };

        // Runs on every successful connect, including reconnects, so the topics are subscribed
        // again each time.
        client.ConnectedAsync += async _ =>
        {
            _logger.LogInformation("{Component} connected to {Broker}, subscribing ...", Component, Broker);
            _connectionState.Report(PluginConnectionResult.Connected);
            await SubscribeAsync(client, cancellationToken);
        };

        client.DisconnectedAsync += e =>
        {
            // Only the loss of an established connection by the current client, while the plug-in
            // runs, leads to a reconnect; failed attempts are retried by
            // ConnectUntilConnectedAsync.
            if (_disposed || cancellationToken.IsCancellationRequested || client != _connection || !e.ClientWasConnected)
            {
                return Task.CompletedTask;
            }

            _logger.LogWarning("{Component} disconnected unexpectedly from {Broker} — reason: {Reason}", Component, Broker, e.Reason);
            Disconnected?.Invoke(this, EventArgs.Empty);
            _connectionState.Report(PluginConnectionResult.Unreachable(
                $"Lost the connection to MQTT broker {Broker}: {(e.Exception is not null ? PluginFailure.Describe(e.Exception) : $"{e.Reason}.")}"));

            // Every node has to be born again after a reconnect: sequence numbers seen while the
            // connection was down are lost.
            foreach (var node in _nodes.Values)
            {
                node.CancelTimers();
            }
            // Cleared nodes are recreated unborn on their next message, so with validation on
            // their next DATA message asks for a rebirth until the NBIRTH arrives.
            _nodes.Clear();

            // Not awaited, so the client finishes its own disconnect handling while the pause runs.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Cancelling the start token ends the wait or the reconnect quietly through
                    // the catch below.
                    await Task.Delay(RetryInterval, cancellationToken);
                    await ConnectUntilConnectedAsync(client, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{Component} reconnect failed: {Exception}", Component, ex.Message);
                }
            });

            return Task.CompletedTask;
        };

        try
        {
            await ConnectUntilConnectedAsync(client, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{Component} connection attempt cancelled", Component);
        }
        catch (Exception e)
        {
            // Any other exception ends retrying for good; the connection is then reported
            // unreachable and no further attempt is made.
            _logger.LogError(e, "{Component} connect loop failed: {Exception}", Component, e.Message);
            _connectionState.Report(PluginConnectionResult.Unreachable(
                $"The connection to MQTT broker {Broker} stopped retrying: {PluginFailure.Describe(e)}"));
        }
    }

    /// <summary>
    /// Tries to connect every RetryInterval until a broker accepts, the token is cancelled or the
    /// plug-in is disposed; each failed attempt is reported as Refused or Unreachable before the
    /// pause.
    /// </summary>
    private async Task ConnectUntilConnectedAsync(IMqttClient client, CancellationToken cancellationToken)
    {
        _connectionState.Report(PluginConnectionResult.Connecting());

        while (!cancellationToken.IsCancellationRequested && !_disposed)
        {
            PluginConnectionResult outcome;
            try
            {
                _logger.LogInformation("{Component} creating connection to {Broker} ...", Component, Broker);
                // Options are rebuilt on each attempt, so with no ClientId set every attempt uses
                // a new GUID; an invalid host throws from BuildConnectionOptions and is reported
                // below as unreachable.
                var result = await client.ConnectAsync(BuildConnectionOptions(_settings, _settings.ClientId ?? Guid.NewGuid().ToString()), cancellationToken);
                if (result.ResultCode == MqttClientConnectResultCode.Success)
                {
                    return;
                }

                outcome = PluginConnectionResult.Refused($"MQTT broker {Broker} refused the connection: {result.ResultCode}.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of our own token stops the loop; any other
                // OperationCanceledException, such as a connect timeout, counts as a failed
                // attempt.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} connection failed: {Exception}", Component, ex.Message);
                // A TLS rejection counts as a refusal only when TLS is configured; every other
                // exception means the broker could not be reached.
                outcome = _settings.UseTls == true && TlsRejection.IsIn(ex)
                    ? PluginConnectionResult.Refused($"The TLS handshake with MQTT broker {Broker} failed: {PluginFailure.Describe(ex)}")
                    : PluginConnectionResult.Unreachable($"Cannot reach MQTT broker {Broker}: {PluginFailure.Describe(ex)}");
            }

            _connectionState.Report(outcome);
            // Throws when the token is cancelled, which the callers treat as a quiet stop.
            await Task.Delay(RetryInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Builds one filter per configured topic with its subscription's QoS and reports plug-in
    /// health from the broker's answer; connection status is left to the connect path.
    /// </summary>
    private async Task SubscribeAsync(IMqttClient client, CancellationToken cancellationToken)
    {
        var builder = new MqttClientSubscribeOptionsBuilder();
        var any = false;
        foreach (var subscription in _settings.Subscriptions ?? [])
        {
            foreach (var topic in subscription.Topics ?? [])
            {
                // A topic such as "spBv1.0/#/NDATA" is skipped with a warning; the other topics
                // are still subscribed.
                if (topic.Contains("/#/"))
                {
                    _logger.LogWarning("{Component} topic {Topic} not supported. \"/#\" can only be used at the end of a topic.", Component, topic);
                    continue;
                }

                // QoS defaults to at-least-once; the settings enum is cast through int to the
                // MQTTnet level, so their numeric values must line up.
                builder.WithTopicFilter(new MqttTopicFilterBuilder()
                    .WithTopic(topic)
                    .WithQualityOfServiceLevel((MQTTnet.Protocol.MqttQualityOfServiceLevel)(int)(subscription.QoS ?? Settings.Subscription.QualityOfServiceTypes.AtLeastOnce))
                    .Build());
                any = true;
            }
        }

        // With every topic skipped nothing is subscribed and the plug-in reports itself unhealthy.
        if (!any)
        {
            _health.ReportUnhealthy("No usable subscription topics are configured.");
            return;
        }

        try
        {
            var result = await client.SubscribeAsync(builder.Build(), cancellationToken);
            string? refusal = null;
            foreach (var item in result.Items)
            {
                // Codes above GrantedQoS2 are refusals; the granted codes name the QoS level the
                // broker gave.
                if (item.ResultCode > MqttClientSubscribeResultCode.GrantedQoS2)
                {
                    _logger.LogWarning("{Component} subscription to '{Topic}' failed: {ResultCode}", Component, item.TopicFilter.Topic, item.ResultCode);
                    // Only the first refusal goes into the health report; every refusal is logged.
                    refusal ??= $"MQTT broker {Broker} refused the subscription to '{item.TopicFilter.Topic}': {item.ResultCode}.";
                }
                else
                {
                    _logger.LogInformation("{Component} subscribed to '{Topic}' (QoS granted: {ResultCode})", Component, item.TopicFilter.Topic, item.ResultCode);
                }
            }

            if (refusal == null) _health.ReportHealthy();
            else _health.ReportUnhealthy(refusal);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Component} error subscribing to topics", Component);
            _health.ReportUnhealthy($"Could not subscribe to the topics on MQTT broker {Broker}: {PluginFailure.Describe(ex)}");
        }
    }

    /// <summary>
    /// Called on every connect attempt; throws for an unusable host, a missing certificate file
    /// with no store criteria to fall back to, a failed store lookup, or an unknown store name or
    /// location.
    /// </summary>
    internal static MqttClientOptions BuildConnectionOptions(Settings settings, string clientId)
    {
        // Uri.CheckHostName accepts DNS names and IPv4 or IPv6 addresses; anything else, including
        // an empty trimmed host, is Unknown.
        if (Uri.CheckHostName(settings.Host!.Trim()) == UriHostNameType.Unknown)
        {
            throw new ArgumentException($"'{settings.Host}' is not a valid broker host name or address.");
        }

        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(settings.Host!, settings.Port ?? 1883)
            .WithClientId(clientId);

        // Credentials are sent only when a user name is set; the password is passed as it is.
        if (!string.IsNullOrWhiteSpace(settings.Username))
        {
            builder.WithCredentials(settings.Username, settings.Password);
        }

        if (settings.UseTls == true)
        {
            var certificate = settings.Certificate;
            // With hostname verification disabled the handler accepts a certificate whose only
            // policy error is a name mismatch, or any certificate when AllowInvalid is set;
            // otherwise the handler is null and the two flags below steer validation.
            var tlsOptions = new MqttClientTlsOptions
            {
                UseTls = true,
                CertificateValidationHandler = settings.DisableHostnameVerification
                    ? context => (context.SslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None
                        || certificate?.AllowInvalid == true
                    : null,
                AllowUntrustedCertificates = certificate?.AllowInvalid == true,
                IgnoreCertificateChainErrors = certificate?.AllowInvalid == true,
            };

            // Certificate sources in priority order: an existing file, then a store lookup by
            // thumbprint or subject.
            if (certificate != null && !string.IsNullOrWhiteSpace(certificate.Path) && File.Exists(certificate.Path))
            {
                // Loads the certificate and its private key from the PKCS#12 file with the
                // configured password.
                var localCert = X509CertificateLoader.LoadPkcs12FromFile(certificate.Path, certificate.Password);
                tlsOptions.ClientCertificatesProvider = new DefaultMqttCertificatesProvider(new List<X509Certificate> { localCert });
            }
            else if (certificate != null && !string.IsNullOrWhiteSpace(certificate.Path)
                && !CertificateStoreLookup.HasCriteria(certificate.Thumbprint, certificate.Subject))
            {
                // A configured path that does not exist is an error only when there are no store
                // criteria to fall back to.
                throw new FileNotFoundException($"Certificate file not found: {certificate.Path}", certificate.Path);
            }
            else if (certificate != null && CertificateStoreLookup.HasCriteria(certificate.Thumbprint, certificate.Subject))
            {
                // Store name and location parse case-insensitively and default to My and
                // LocalMachine; an unknown name throws.
                var storeName = Enum.Parse<StoreName>(certificate.Store ?? "My", true);
                var storeLocation = Enum.Parse<StoreLocation>(certificate.Location ?? "LocalMachine", true);

                // Opened read-only and closed by the using declaration when the method returns.
                using var store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadOnly);
                var matches = CertificateStoreLookup.Find(store.Certificates, certificate.Thumbprint, certificate.Subject, true);
                if (matches.Count == 0)
                {
                    throw new Exception($"Certificate not found in store ({CertificateStoreLookup.Describe(certificate.Thumbprint, certificate.Subject)})");
                }

                tlsOptions.ClientCertificatesProvider = new DefaultMqttCertificatesProvider(matches.Cast<X509Certificate>().ToList());
            }

            builder.WithTlsOptions(tlsOptions);
        }

        return builder.Build();
    }

    #endregion

    #region Messages

    /// <summary>
    /// Handles one message: <c>spBv1.0/&lt;group&gt;/&lt;type&gt;/&lt;edge node&gt;[/&lt;device&gt;]</c>.
    /// </summary>
    internal void ProcessMessage(string topic, byte[] body)
    {
        // E.g. "spBv1.0/Plant/DDATA/Edge1/Pump/1" gives group "Plant", type "DDATA", node "Edge1"
        // and device "Pump/1".
        var parts = topic.Split('/');
        if (parts.Length < 4 || parts[0] != Namespace)
        {
            // STATE messages of host applications and anything outside the namespace carry no data.
            _logger.LogTrace("{Component} ignoring message on {Topic}", Component, topic);
            return;
        }

        var group = parts[1];
        var type = parts[2];
        var nodeId = parts[3];
        // Everything after the node is joined back into the device id, so a device id may itself
        // contain slashes.
        var deviceId = parts.Length > 4 ? string.Join('/', parts[4..]) : null;

        // Commands are published by host applications, ourselves included.
        if (type is "NCMD" or "DCMD")
        {
            return;
        }

        // The first subscription whose topic pattern matches decides validation, filtering and
        // naming for this message.
        var subscription = FindSubscription(topic);
        if (subscription == null)
        {
            _logger.LogWarning("{Component} message received for {Topic}, but no subscription definition could be matched", Component, topic);
            return;
        }

        Payload payload;
        try
        {
            payload = Payload.Parser.ParseFrom(body);
        }
        catch (InvalidProtocolBufferException ex)
        {
            _logger.LogWarning("{Component} received a message on {Topic} that is not a Sparkplug B payload: {Exception}", Component, topic, ex.Message);
            return;
        }

        // One EdgeNode per group and node, shared by node and device messages, since its sequence
        // numbers run across both.
        var node = _nodes.GetOrAdd($"{group}/{nodeId}", _ => new EdgeNode(group, nodeId));
        // Validation is on unless the subscription sets SkipBirthAndSequenceValidation to true, so
        // null counts as on.
        var validate = subscription.SkipBirthAndSequenceValidation != true;

        // The lock serializes the messages of one node with its reorder and rebirth callbacks,
        // which lock the same instance.
        lock (node)
        {
            switch (type)
            {
                case "NBIRTH":
                    // NBIRTH is never sequence-checked: it starts a new session at its own
                    // sequence number (0 when absent), clears all learned metrics and stops
                    // pending timers.
                    node.Birth(payload.HasSeq ? (int)(payload.Seq % 256) : 0);
                    _logger.LogInformation("{Component} NBIRTH from {Group}/{Node}", Component, group, nodeId);
                    // Learn runs before Buffer so the birth's own values are buffered with the
                    // definitions it just made.
                    Learn(node, null, payload, subscription);
                    Buffer(node, null, payload, subscription);
                    break;

                case "NDEATH":
                    // The death certificate is the broker's Last Will: it carries bdSeq and no
                    // sequence number. The node is unborn until its next NBIRTH.
                    _logger.LogInformation("{Component} NDEATH from {Group}/{Node}", Component, group, nodeId);
                    node.Death();
                    break;

                case "DBIRTH":
                    // DBIRTH is checked like data but learns into the device's own scope,
                    // replacing only that device's named definitions.
                    if (validate) CheckSequence(node, payload, subscription);
                    Learn(node, deviceId, payload, subscription);
                    Buffer(node, deviceId, payload, subscription);
                    break;

                case "NDATA":
                case "DDATA":
                    if (validate) CheckSequence(node, payload, subscription);
                    // NDATA values are scoped to the node; the device id applies only to DDATA.
                    Buffer(node, type == "DDATA" ? deviceId : null, payload, subscription);
                    break;

                case "DDEATH":
                    // DDEATH carries a sequence number but no values, so it only advances the
                    // sequence.
                    if (validate) CheckSequence(node, payload, subscription);
                    break;

                default:
                    _logger.LogTrace("{Component} ignoring {Type} message on {Topic}", Component, type, topic);
                    break;
            }
        }
    }

    /// <summary>
    /// Checks a message's sequence number against the node's last one. A node whose birth was
    /// missed is asked to rebirth; a gap waits <c>ReorderTimeoutMilliseconds</c> for the missing
    /// numbers and then asks for a rebirth if any are still missing.
    /// </summary>
    private void CheckSequence(EdgeNode node, Payload payload, Settings.Subscription subscription)
    {
        // With validation on, data before an NBIRTH, including after an NDEATH or a reconnect,
        // means the birth was missed.
        if (!node.Born)
        {
            _logger.LogDebug("{Component} data from {Group}/{Node} before its birth", Component, node.Group, node.NodeId);
            RequestRebirth(node, subscription);
            return;
        }

        // A message without a sequence number is accepted and leaves the node's counter unchanged.
        if (!payload.HasSeq)
        {
            return;
        }

        // Sequence numbers wrap at 256; e.g. a payload seq of 257 is read as 1.
        var seq = (int)(payload.Seq % 256);
        var gap = node.Sequence(seq);
        if (gap == 0)
        {
            return;
        }

        _logger.LogWarning("{Component} sequence gap from {Group}/{Node}: got {Seq}, {Missing} message(s) missing",
            Component, node.Group, node.NodeId, seq, gap);

        // Defaults to 2000 ms; zero or a negative value asks for a rebirth at once without waiting
        // for late messages.
        var timeout = subscription.ReorderTimeoutMilliseconds ?? 2000;
        if (timeout <= 0)
        {
            node.ClearMissing();
            RequestRebirth(node, subscription);
            return;
        }

        // A later gap replaces this check, so the timeout runs from the most recent gap; the check
        // runs on the thread pool and takes the node lock itself.
        node.ScheduleReorderCheck(TimeSpan.FromMilliseconds(timeout), _lifetime, () =>
        {
            lock (node)
            {
                // Late messages remove their numbers through Sequence, so an empty set means the
                // gap filled in time.
                if (node.HasMissing)
                {
                    _logger.LogWarning("{Component} sequence numbers from {Group}/{Node} still missing after {Timeout} ms",
                        Component, node.Group, node.NodeId, timeout);
                    node.ClearMissing();
                    RequestRebirth(node, subscription);
                }
            }
        });
    }

    /// <summary>
    /// Sends <c>Node Control/Rebirth</c> to the node, and again every <c>RebirthTimeoutSeconds</c>
    /// up to <c>RebirthMaxRetries</c> times while no NBIRTH arrives. A request already under way is
    /// not repeated.
    /// </summary>
    private void RequestRebirth(EdgeNode node, Settings.Subscription subscription)
    {
        // At most one rebirth loop runs per node; it ends when an NBIRTH or a state reset cancels
        // it, or when its attempts run out.
        if (node.RebirthPending || _disposed)
        {
            return;
        }

        // E.g. the defaults of 3 retries and 30 seconds send up to four NCMDs 30 seconds apart and
        // log the give-up warning 30 seconds after the last; a negative retry count means one
        // send, and an interval below 1 second is raised to 1.
        var retries = Math.Max(0, subscription.RebirthMaxRetries ?? 3);
        var interval = TimeSpan.FromSeconds(Math.Max(1, subscription.RebirthTimeoutSeconds ?? 30));
        node.StartRebirth(interval, retries, _lifetime, attempt =>
        {
            _logger.LogInformation("{Component} requesting rebirth of {Group}/{Node} (attempt {Attempt})",
                Component, node.Group, node.NodeId, attempt);
            return SendRebirthAsync(node);
        }, () => _logger.LogWarning("{Component} no birth from {Group}/{Node} after {Count} rebirth request(s)",
            Component, node.Group, node.NodeId, retries + 1));
    }

    private async Task SendRebirthAsync(EdgeNode node)
    {
        // Null before the first connect, in which case the request is dropped silently while the
        // retry loop still counts the attempt.
        var publish = Publish;
        if (publish == null)
        {
            return;
        }

        // Milliseconds since the Unix epoch, used for both the payload and the metric timestamp.
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var command = new Payload { Timestamp = now };
        command.Metrics.Add(new Payload.Types.Metric
        {
            Name = RebirthMetric,
            Timestamp = now,
            Datatype = (uint)DataType.Boolean,
            BooleanValue = true
        });

        // Failures are logged and swallowed so the retry loop in StartRebirth keeps its schedule.
        try
        {
            await publish(new MqttApplicationMessageBuilder()
                .WithTopic($"{Namespace}/{node.Group}/NCMD/{node.NodeId}")
                .WithPayload(command.ToByteArray())
                .Build());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Component} could not send the rebirth request to {Group}/{Node}: {Exception}",
                Component, node.Group, node.NodeId, ex.Message);
        }
    }

    /// <summary>
    /// Records the metrics a BIRTH announces (name, alias, data type, transient flag) and raises
    /// their tags.
    /// </summary>
    private void Learn(EdgeNode node, string? deviceId, Payload payload, Settings.Subscription subscription)
    {
        // E.g. group "Plant", node "Edge1" and device "Pump" give the prefix "Plant/Edge1/Pump/".
        var prefix = Prefix(node, deviceId);
        // Drops the named definitions of this exact scope; the node's device scopes are untouched
        // because their keys have more text before the separator.
        node.ForgetScope(prefix);

        var tags = new List<Tag>();
        foreach (var metric in payload.Metrics)
        {
            // Template definitions describe types, not values.
            if (metric.ValueCase == Payload.Types.Metric.ValueOneofCase.TemplateValue && metric.TemplateValue.IsDefinition)
            {
                continue;
            }

            // The definition is stored under the metric's own name even for a template, whose
            // members are expanded only into tags.
            var definition = new MetricDefinition(metric.Name, (DataType)metric.Datatype, metric.IsTransient);
            // The alias is stored too, so later DATA messages that send only the alias resolve to
            // this definition.
            node.Define(prefix, definition, metric.HasAlias ? metric.Alias : null);

            foreach (var (name, dataType) in Leaves(metric.Name, metric, definition.DataType))
            {
                // Transient or housekeeping metrics excluded by the subscription, and types with
                // no historized .NET type, get no tag.
                if (Skip(subscription, definition, name) || ClrType(dataType) is not { } clr)
                {
                    continue;
                }

                var tagname = Tagname(prefix + name, subscription);
                // A tag name matching the subscription's filter is excluded, not kept.
                if (IsFiltered(subscription, tagname))
                {
                    continue;
                }

                // DataType is the full .NET type name, e.g. "System.Double" for every numeric
                // Sparkplug type.
                tags.Add(new Tag { Name = tagname, DataType = clr.FullName });
            }
        }

        if (tags.Count > 0)
        {
            // One event carries all of the birth's tags; a birth with none raises nothing.
            TagsBuffered?.Invoke(this, new TagsCreatedEventArgs(tags));
        }
    }

    /// <summary>
    /// Buffers the values a BIRTH or DATA message carries. Metrics sent by alias take their name
    /// and data type from the birth.
    /// </summary>
    private void Buffer(EdgeNode node, string? deviceId, Payload payload, Settings.Subscription subscription)
    {
        var prefix = Prefix(node, deviceId);
        // Fallback time when neither the metric nor the payload carries a timestamp.
        var received = DateTime.UtcNow;

        foreach (var metric in payload.Metrics)
        {
            // Looks up by name first; only a metric sent without a name falls back to its alias.
            var definition = node.Find(prefix, metric.Name, metric.HasAlias ? metric.Alias : null);
            if (definition == null)
            {
                if (string.IsNullOrEmpty(metric.Name))
                {
                    _logger.LogDebug("{Component} {Group}/{Node} sent alias {Alias} that no birth defined", Component, node.Group, node.NodeId, metric.Alias);
                    continue;
                }

                // No birth seen (validation skipped): the message itself tells the type.
                definition = new MetricDefinition(metric.Name, (DataType)metric.Datatype, metric.IsTransient);
            }

            if (metric.ValueCase == Payload.Types.Metric.ValueOneofCase.TemplateValue && metric.TemplateValue.IsDefinition)
            {
                continue;
            }

            // The message's own data type wins when set; a zero Datatype, as alias-only metrics
            // may send, takes the birth's type.
            var dataType = metric.Datatype != 0 ? (DataType)metric.Datatype : definition.DataType;
            // Order of preference: the metric's timestamp, then the payload's, then the receive
            // time.
            var timestamp = metric.Timestamp != 0 ? metric.Timestamp : payload.Timestamp;
            var time = timestamp != 0 ? DateTimeOffset.FromUnixTimeMilliseconds((long)timestamp).UtcDateTime : received;

            // Uses the defined name, so an alias-only metric still gets its tag name from the
            // birth.
            foreach (var (name, leaf, leafType) in Values(definition.Name, metric, dataType))
            {
                if (Skip(subscription, definition, name))
                {
                    continue;
                }

                var tagname = Tagname(prefix + name, subscription);
                if (IsFiltered(subscription, tagname))
                {
                    continue;
                }

                // False only for types with no historized .NET type; a null or non-finite value
                // converts to null and is buffered with quality 0.
                if (!TryConvert(leaf, leafType, out var value))
                {
                    _logger.LogTrace("{Component} {Tag} has a {Type} value, which is not historized", Component, tagname, leafType);
                    continue;
                }

                var tvq = new TVQ
                {
                    Timestamp = time,
                    Value = value,
                    Quality = value is null ? (byte)0 : Quality(leaf)
                };

                // One event per value, flagged historical when the metric says so.
                DataBuffered?.Invoke(this, new DataBufferedEventArgs(tagname, [tvq], leaf.IsHistorical));
            }
        }
    }

    /// <summary>The metric and its data type, or each member of a template instance.</summary>
    private static IEnumerable<(string Name, DataType DataType)> Leaves(string name, Payload.Types.Metric metric, DataType dataType)
    {
        // Same expansion as Values without the metric itself, for Learn, where only names and
        // types matter.
        foreach (var (leafName, _, leafType) in Values(name, metric, dataType))
        {
            yield return (leafName, leafType);
        }
    }

    /// <summary>
    /// Expands template instances recursively, joining member names with the delimiter; e.g.
    /// template "Motor" with member "Speed" yields "Motor/Speed" with the member's own data type,
    /// and any other metric yields itself.
    /// </summary>
    private static IEnumerable<(string Name, Payload.Types.Metric Metric, DataType DataType)> Values(string name, Payload.Types.Metric metric, DataType dataType)
    {
        if (metric.ValueCase == Payload.Types.Metric.ValueOneofCase.TemplateValue)
        {
            foreach (var member in metric.TemplateValue.Metrics)
            {
                foreach (var leaf in Values(name + TagnameDelimiter + member.Name, member, (DataType)member.Datatype))
                {
                    yield return leaf;
                }
            }

            yield break;
        }

        yield return (name, metric, dataType);
    }

    /// <summary>
    /// Transient metrics are skipped unless included explicitly; housekeeping metrics (bdSeq and
    /// Node or Device Control) are kept unless IncludeHousekeepingMetrics is set to false, so null
    /// keeps them.
    /// </summary>
    private static bool Skip(Settings.Subscription subscription, MetricDefinition definition, string name)
    {
        if (definition.IsTransient && subscription.IncludeTransientMetrics != true)
        {
            return true;
        }

        if (subscription.IncludeHousekeepingMetrics == false
            && (name == "bdSeq" || name.StartsWith("Node Control/", StringComparison.Ordinal) || name.StartsWith("Device Control/", StringComparison.Ordinal)))
        {
            return true;
        }

        return false;
    }

    private bool IsFiltered(Settings.Subscription subscription, string tagname)
    {
        if (string.IsNullOrWhiteSpace(subscription.Filter))
        {
            return false;
        }

        // Compiled once per distinct filter text and reused from the cache.
        var regex = _regexCache.GetOrAdd(subscription.Filter, p => new Regex(p, RegexOptions.Compiled));
        return regex.IsMatch(tagname);
    }

    /// <summary>
    /// Every prefix ends with the delimiter, so prefix plus metric name gives
    /// "group/node/[device/]metric".
    /// </summary>
    private static string Prefix(EdgeNode node, string? deviceId) =>
        deviceId == null
            ? $"{node.Group}{TagnameDelimiter}{node.NodeId}{TagnameDelimiter}"
            : $"{node.Group}{TagnameDelimiter}{node.NodeId}{TagnameDelimiter}{deviceId}{TagnameDelimiter}";

    /// <summary>
    /// Removes each ignore part literally, then trims leading and trailing separators.
    /// </summary>
    internal static string Tagname(string name, Settings.Subscription subscription)
    {
        // E.g. "Plant/Edge1/Speed" with ignore part "Plant" becomes "/Edge1/Speed" and then
        // "Edge1/Speed" after trimming; every occurrence is removed, parts apply in order and
        // empty parts are ignored.
        foreach (var ignorePart in subscription.IgnoreParts ?? [])
        {
            if (!string.IsNullOrEmpty(ignorePart))
            {
                name = name.Replace(ignorePart, string.Empty, StringComparison.Ordinal);
            }
        }

        return name.Trim(TagnameDelimiter.ToCharArray());
    }

    /// <summary>
    /// The quality a metric's <c>Quality</c> property gives (OPC quality, 192 is good), else good.
    /// </summary>
    private static byte Quality(Payload.Types.Metric metric)
    {
        var properties = metric.Properties;
        if (properties != null)
        {
            // Keys and Values are parallel lists; the loop stops at the shorter of the two.
            for (var i = 0; i < properties.Keys.Count && i < properties.Values.Count; i++)
            {
                if (properties.Keys[i] != "Quality") continue;
                var property = properties.Values[i];
                var quality = property.ValueCase switch
                {
                    Payload.Types.PropertyValue.ValueOneofCase.IntValue => (long)property.IntValue,
                    Payload.Types.PropertyValue.ValueOneofCase.LongValue => (long)property.LongValue,
                    _ => -1
                };
                // An out-of-range or non-integer Quality is passed over and the search continues;
                // with none usable the result is GoodQuality.
                if (quality is >= 0 and <= 255) return (byte)quality;
            }
        }

        return GoodQuality;
    }

    /// <summary>
    /// The .NET type a Sparkplug data type is historized as: numbers as double, booleans as bool,
    /// text, UUIDs and date-times as string. Other types (arrays, data sets, bytes, files,
    /// property sets) are not historized.
    /// </summary>
    internal static Type? ClrType(DataType dataType) => dataType switch
    {
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
            or DataType.Uint8 or DataType.Uint16 or DataType.Uint32 or DataType.Uint64
            or DataType.Float or DataType.Double => typeof(double),
        DataType.Boolean => typeof(bool),
        DataType.String or DataType.Text or DataType.Uuid or DataType.DateTime => typeof(string),
        _ => null
    };

    /// <summary>
    /// Reads a metric's value as its data type says: signed integers arrive as their unsigned
    /// two's-complement bits, date-times as milliseconds since the epoch.
    /// </summary>
    internal static bool TryConvert(Payload.Types.Metric metric, DataType dataType, out object? value)
    {
        value = null;
        // Unsupported types report false before the null check, so even a null array metric is not
        // historized.
        if (ClrType(dataType) == null)
        {
            return false;
        }

        // A null metric of a supported type yields a valid null value, which Buffer stores with
        // quality 0.
        if (metric.IsNull)
        {
            return true;
        }

        // E.g. Int8 with IntValue 255 becomes -1 and Int64 with LongValue 18446744073709551615
        // becomes -1; non-finite floats become null, DateTime becomes a round-trip ("o") UTC
        // string, and String, Text and Uuid use StringValue.
        value = dataType switch
        {
            DataType.Int8 => (double)(sbyte)metric.IntValue,
            DataType.Int16 => (double)(short)metric.IntValue,
            DataType.Int32 => (double)(int)metric.IntValue,
            DataType.Uint8 or DataType.Uint16 or DataType.Uint32 => (double)metric.IntValue,
            DataType.Int64 => (double)(long)metric.LongValue,
            DataType.Uint64 => (double)metric.LongValue,
            DataType.Float => double.IsFinite(metric.FloatValue) ? (double)metric.FloatValue : null,
            DataType.Double => double.IsFinite(metric.DoubleValue) ? metric.DoubleValue : null,
            DataType.Boolean => metric.BooleanValue,
            DataType.DateTime => DateTimeOffset.FromUnixTimeMilliseconds((long)metric.LongValue).UtcDateTime.ToString("o"),
            _ => metric.StringValue
        };

        return true;
    }

    private Settings.Subscription? FindSubscription(string topic)
    {
        foreach (var subscription in _settings.Subscriptions ?? [])
        {
            foreach (var definedTopic in subscription.Topics ?? [])
            {
                // E.g. "spBv1.0/+/NDATA/#" becomes "^spBv1\.0/[^/]+/NDATA/.*$": "+" matches one
                // non-empty level and "#" matches any text after it.
                var pattern = "^" + Regex.Escape(definedTopic).Replace(@"\+", "[^/]+").Replace(@"\#", ".*") + "$";
                if (_regexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled)).IsMatch(topic))
                {
                    // Subscriptions are tried in configuration order and the first match wins.
                    return subscription;
                }
            }
        }

        return null;
    }

    #endregion

    /// <summary>What a BIRTH said about one metric.</summary>
    internal sealed record MetricDefinition(string Name, DataType DataType, bool IsTransient);

    /// <summary>
    /// Session state of one edge node: whether it is born, its last sequence number and the
    /// numbers still missing, the metrics its births defined, and its rebirth request.
    /// Callers lock the instance.
    /// </summary>
    internal sealed class EdgeNode(string group, string nodeId)
    {
        /// <summary>
        /// Keyed by scope, a NUL character and the metric name, so node and device metrics with the
        /// same name stay apart.
        /// </summary>
        private readonly Dictionary<string, MetricDefinition> _byName = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by alias alone across all of the node's scopes; a later definition with the same
        /// alias replaces the earlier one.
        /// </summary>
        private readonly Dictionary<ulong, (string Scope, MetricDefinition Definition)> _byAlias = new();
        /// <summary>
        /// Sequence numbers skipped and not yet arrived.
        /// </summary>
        private readonly HashSet<int> _missing = new();
        /// <summary>
        /// -1 before the first birth, so the expected number is then 0.
        /// </summary>
        private int _lastSeq = -1;
        private CancellationTokenSource? _reorder;
        private CancellationTokenSource? _rebirth;

        public string Group { get; } = group;
        public string NodeId { get; } = nodeId;
        public bool Born { get; private set; }
        public bool HasMissing => _missing.Count > 0;
        public bool RebirthPending => _rebirth != null;

        /// <summary>
        /// Starts a new session: cancels both timers, which also ends any rebirth loop, and forgets
        /// every definition and missing number.
        /// </summary>
        public void Birth(int seq)
        {
            CancelTimers();
            _byName.Clear();
            _byAlias.Clear();
            _missing.Clear();
            _lastSeq = seq;
            Born = true;
        }

        /// <summary>
        /// Leaves the definitions and any rebirth loop in place; only Born, the missing numbers and
        /// the reorder check are reset.
        /// </summary>
        public void Death()
        {
            Born = false;
            _missing.Clear();
            _reorder?.Cancel();
            _reorder = null;
        }

        /// <summary>
        /// Takes a sequence number and returns how many numbers it skipped (0 when it is the next
        /// one, or one that was missing and now arrived late).
        /// </summary>
        public int Sequence(int seq)
        {
            // E.g. last 254 expects 255; receiving 1 adds 255 and 0 to the missing set, returns 2
            // and makes 1 the last; a late 255 is then removed and returns 0.
            var expected = (_lastSeq + 1) % 256;
            if (seq == expected)
            {
                _lastSeq = seq;
                return 0;
            }

            // A late number does not move _lastSeq, so the next expected number stays after the
            // newest one received.
            if (_missing.Remove(seq))
            {
                return 0;
            }

            var gap = 0;
            for (var s = expected; s != seq; s = (s + 1) % 256)
            {
                _missing.Add(s);
                gap++;
            }

            _lastSeq = seq;
            return gap;
        }

        public void ClearMissing() => _missing.Clear();

        public void ForgetScope(string scope)
        {
            // Keys of this scope start with the scope and the NUL separator; the matches are
            // collected into a list before any is removed.
            foreach (var key in _byName.Keys.Where(k => k.StartsWith(scope + "\0", StringComparison.Ordinal)).ToList())
            {
                _byName.Remove(key);
            }
        }

        public void Define(string scope, MetricDefinition definition, ulong? alias)
        {
            _byName[scope + "\0" + definition.Name] = definition;
            if (alias is { } a)
            {
                _byAlias[a] = (scope, definition);
            }
        }

        public MetricDefinition? Find(string scope, string name, ulong? alias)
        {
            if (!string.IsNullOrEmpty(name))
            {
                return _byName.GetValueOrDefault(scope + "\0" + name);
            }

            // Only a nameless metric is looked up by alias; a named one that no birth defined
            // returns null even when its alias is known.
            return alias is { } a && _byAlias.TryGetValue(a, out var entry) ? entry.Definition : null;
        }

        public void ScheduleReorderCheck(TimeSpan timeout, CancellationToken lifetime, Action check)
        {
            // Cancelling the previous source makes its continuation see a cancelled delay and skip
            // its check.
            _reorder?.Cancel();
            // Linked to the plug-in lifetime, so stopping the plug-in cancels the check too.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            _reorder = cts;
            _ = Task.Delay(timeout, cts.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled) check();
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Sends up to retries + 1 requests, waiting interval after each, then calls gaveUp; a
        /// cancelled token ends the loop quietly at its next wait.
        /// </summary>
        public void StartRebirth(TimeSpan interval, int retries, CancellationToken lifetime, Func<int, Task> send, Action gaveUp)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Set before the task starts, under the caller's node lock, so RebirthPending is true
            // at once.
            _rebirth = cts;
            _ = Task.Run(async () =>
            {
                try
                {
                    for (var attempt = 1; attempt <= retries + 1; attempt++)
                    {
                        await send(attempt);
                        await Task.Delay(interval, cts.Token);
                    }

                    gaveUp();
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // A later message may ask again once this request has run its course.
                    lock (this)
                    {
                        // Clears the field only when no newer request or CancelTimers replaced it;
                        // the lock is the same node lock callers take.
                        if (_rebirth == cts) _rebirth = null;
                    }
                }
            });
        }

        /// <summary>
        /// Stops both timers and forgets them, so a new reorder check or rebirth request may start
        /// afterwards.
        /// </summary>
        public void CancelTimers()
        {
            _reorder?.Cancel();
            _reorder = null;
            _rebirth?.Cancel();
            _rebirth = null;
        }
    }
}
